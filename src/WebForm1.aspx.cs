/*
 * Runs SQL text posted to the page against a database chosen per request and streams each result
 * set back as an HTML table. ProcessSQL reads the request fields, opens a connection for the
 * selected provider, then cuts the text into statements at semicolons outside single quotes and
 * runs them one at a time. Rows are written and flushed as they are read, so output appears while
 * loading. Progress is shared with other requests through the session key CURRENTJOBSTATUS:
 * EXECUTE sets RUNNING, a CANCEL request sets TOCANCEL, and the running loop checks it every 100
 * rows and marks CANCELLED, or COMPLETED when no text remains.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
namespace SQLIdl
{
	/// <summary>
	/// Summary description for WebForm1.
	/// </summary>
	public class WebForm1 : System.Web.UI.Page
	{
		public string strEnvCode = null;	
		public string strCommandType = null;
		public bool isVerticalDisplay = false;
		public string sDP = null;
		public string sConnStr = null;
		/// <summary>
		/// Holds the statements not yet run; each one is removed from the front as it is cut off,
		/// so the buffer is empty once the whole batch is done.
		/// </summary>
		public System.Text.StringBuilder strSQL = null;

		private void Page_Load(object sender, System.EventArgs e)
		{
		}
		
		protected void ProcessSQL()
		{
			// env falls back to "def" only when the field is absent, while the ifEmpty fields also
			// fall back on empty strings; env picks the app settings keys, e.g. no env gives
			// dp_def and conStr_def.
			strEnvCode = (string) StringUtil.ifNull(Request["env"],"def");			
			strCommandType=StringUtil.ifEmpty(Request["commandType"],"EXECUTE");
			isVerticalDisplay=(StringUtil.ifEmpty(Request["verticalDisplay"],"off").Equals("on"));
			strSQL = new System.Text.StringBuilder(StringUtil.ifEmpty(Request["sqlText"],""));

			const string msgExpired="This software is time limited.  It has expired";
			System.Data.IDbConnection conn=null;
			System.Data.IDbCommand cmd=null;
			System.Data.IDataReader dr=null;
			try 
			{
				// A driver or dburl sent with the request overrides the configured value; the
				// provider name must match "OleDb", "Sql" or "ODBC" exactly, with case.
				sDP=StringUtil.ifEmpty(Request["driver"],System.Configuration.ConfigurationSettings.AppSettings["dp_"+strEnvCode]);
				sConnStr=StringUtil.ifEmpty(Request["dburl"],System.Configuration.ConfigurationSettings.AppSettings["conStr_"+strEnvCode]);
				
				if (sDP.Equals("OleDb"))
				{
					conn=new System.Data.OleDb.OleDbConnection(sConnStr);
					conn.Open();
					cmd=new System.Data.OleDb.OleDbCommand();
					cmd.Connection=conn;
				}
				else if (sDP.Equals("Sql"))
				{
					conn=new System.Data.SqlClient.SqlConnection(sConnStr);
					conn.Open();
					cmd=new System.Data.SqlClient.SqlCommand();
					cmd.Connection=conn;
				}
				else if (sDP.Equals("ODBC"))
				{
					conn=new System.Data.Odbc.OdbcConnection(sConnStr);
					conn.Open();
					cmd=new System.Data.Odbc.OdbcCommand();
					cmd.Connection=conn;
				}
			}
			catch (Exception er)
			{
				// Setup or connection errors end the request here with the HTML-encoded message.
				Response.Write("<BR><BR><DIV class=subtitl>Error <B>"+System.Web.HttpUtility.HtmlEncode(er.Message)+"</B></DIV>");
				return;
			}

			Response.Flush();
			if (strCommandType.Equals("EXECUTE"))
			{
				int executeCount=0;
				Session.Add("CURRENTJOBSTATUS","RUNNING");
				while (true)
				{
					executeCount ++;
					long startTicks=0;
					long elapsedTicks=0;
					long recordCount=0;
					bool within=false;
					System.Text.StringBuilder tempSQL=new System.Text.StringBuilder("");
					// Cuts off the first statement. A quote toggles within, so a ';' inside quotes
					// is kept: for "select 'a;b' from t; delete x" the first pass yields "select
					// 'a;b' from t" and leaves " delete x", which on the next pass is taken whole
					// when i reaches its last character.
					for (int i=0;i<strSQL.Length;i++)
					{
						switch (strSQL[i])
						{
							case '\'':
								within=!within;
								break;
							case ';':
								if (!within) 
								{
									tempSQL.Append(strSQL.ToString(0,i));
									strSQL.Remove(0,i+1);
								}
								break;

						}
						if (tempSQL.Length>0)
						{
							break;
						}
						if (strSQL.Length > 0 && (within || strSQL[i] != ';') && ((i+1)==strSQL.Length)) 
						{
							tempSQL.Append(strSQL.ToString(0,i+1));
							strSQL.Remove(0,i+1);
						}
					}
					string tempSQLStr=tempSQL.ToString().Trim();

					// Compares the clock with fixed tick thresholds; this check only writes
					// msgExpired and carries on.
					if  (DateTime.Now.Ticks > 632241294870156250 )
					{
						Response.Write(msgExpired);
					}
					Response.Flush();
					// Blank statements and ones not starting with "select" run only when admpwd
					// matches the admpwd app setting; otherwise they are skipped with recordCount
					// still 0, so no table is drawn.
					if ((tempSQLStr.Equals("")) || 
						(!tempSQLStr.ToLower().StartsWith("select")))
					{
						if (!StringUtil.ifEmpty(Request["admpwd"],"").Equals(System.Configuration.ConfigurationSettings.AppSettings["admpwd"]))
						{
							if (!tempSQLStr.Trim(new char[]{' ','\n','\r','\t'}).Equals(""))
							{
								Response.Write("<HR size=3 color=\"black\"/><PRE class=bordered>"+System.Web.HttpUtility.HtmlEncode(tempSQLStr)+"</PRE><P class=subtitl>SQL Command requires password</P>\r\n");
							}
							goto nextSQL;
						}
					}
					try
					{
						startTicks = DateTime.Now.Ticks;
						cmd.CommandText=tempSQLStr;
						dr=cmd.ExecuteReader();
						// Ticks are 100 ns, so dividing by 10 gives microseconds, and the later
						// /1000 gives ms: 25,000,000 ticks becomes 2,500,000 then 2500 ms.
						elapsedTicks = (DateTime.Now.Ticks - startTicks)/10;
						if (dr != null)
						{
							// The first Read decides the output: with no row the reader is closed
							// and a message shown; otherwise recordCount = 1 marks that a row is
							// already positioned for the table loop.
							if (dr.Read() == false)
							{
								dr.Close();
								if (tempSQLStr.ToLower().StartsWith("select"))
								{
									Response.Write("<BR><BR><DIV class=subtitl>No records found</DIV>");
								}
								else
								{
									Response.Write("<BR><BR><DIV class=subtitl>"+System.Web.HttpUtility.HtmlEncode(tempSQLStr)+"</DIV>");
								}
								
							}
							else
							{
								recordCount = 1;
							}
						}
					}
					catch (Exception ers)
					{
						Response.Write("<BR><BR><DIV class=subtitl>Error <B>"+System.Web.HttpUtility.HtmlEncode(ers.Message)+"</B></DIV>");
					}
nextSQL:
					
					if (recordCount > 0)
					{
					
						// The table name is the text after the first "FROM " up to the first comma
						// after it, else WHERE, else ORDER, else the end, in upper case: "select *
						// from emp where id=1" gives "EMP".
						string firstTableName="";

						try
						{
							string strSQLu=tempSQLStr.ToUpper();
							int fromIndex=strSQLu.IndexOf("FROM ");
							if (fromIndex!=-1)
							{
								int whereIndex=strSQLu.IndexOf("WHERE",fromIndex);
								int orderIndex=strSQLu.IndexOf("ORDER",fromIndex);
								int commaIndex=strSQLu.IndexOf(',',fromIndex);
								int endIndex=(commaIndex==-1?(whereIndex==-1?(orderIndex==-1?tempSQLStr.Length:orderIndex):whereIndex):commaIndex);
								firstTableName=strSQLu.Substring(fromIndex+5,endIndex-fromIndex-5).Trim();
								if (firstTableName.IndexOf('\n') != -1)
								{
									firstTableName=firstTableName.Replace("\n","");
								}
								if (firstTableName.IndexOf('\r') != -1)
								{
									firstTableName=firstTableName.Replace("\r","");
								}
							}
						}
						catch (Exception er)
						{
							Response.Write(er.StackTrace);
						}

						// executeCount numbers the element ids (myDiv1, mySpan1, tblData1, ...) so
						// each statement's output has its own ids; Cancel posts the form with
						// commandType CANCEL.
						Response.Write("<DIV>"+System.Web.HttpUtility.HtmlEncode(tempSQLStr)+"</DIV><DIV id=myDiv"
							+ executeCount + " class=subtitl>Execute Time: "+(elapsedTicks/1000) 
							+ " ms,&nbsp;<SPAN id=mySpan" + 
							executeCount + ">Processing and Loading...&nbsp;<INPUT type=button value=Cancel onclick=\"javascript:DBFrm.commandType.value='CANCEL';DBFrm.submit();\"></SPAN></DIV>\r\n");
						Response.Flush();
						DataTable dt=dr.GetSchemaTable();
						Response.Write("<TABLE class=MainTable border=1 cellspacing=0 cellpadding=0 id=tblData" + executeCount + " name=tblData" + executeCount + " firstTable='"+System.Web.HttpUtility.HtmlEncode(firstTableName)+"'>");
						// In horizontal layout a header row holds a select-all checkbox and the
						// schema table's column names; vertical layout has no header and instead
						// writes one name/value row per column for each record.
						if (!isVerticalDisplay)
						{
							Response.Write("<TR><TH><INPUT type=checkbox onclick=\"selectAllRows(tblData" +  executeCount + ")\"></TH>");
							for (int i=0;i<dr.FieldCount;i++)
							{
								Response.Write("<TH>"+System.Web.HttpUtility.HtmlEncode(dt.Rows[i]["ColumnName"])+"</TH>");
								Response.Flush();
							}
							Response.Write("</TR>");
							if  (DateTime.Now.Ticks > 632241294870156250 )
							{
								Response.Write(msgExpired);
							}
						}
						while (true)
						{
							if (!isVerticalDisplay)
							{
								Response.Write("<TR><TD><INPUT type=checkbox id='chk_" + executeCount + "_" + (recordCount+1) + "'></TD>");
							}
							if (isVerticalDisplay) 
							{
								Response.Write("<TR><TD colSpan=2 class=subtitl>Record No. : "+recordCount+"</TD></TR>\r\n");
							}
							// Unlike the other threshold checks, this one returns mid-table and
							// skips the closing and cleanup steps below.
							if  (DateTime.Now.Ticks >= 632282589740312500 )
							{
								Response.Write("<B>"+msgExpired+"</B>");
								return;
							}
							for(int i=0; i < dr.FieldCount;i++)
							{
								if (isVerticalDisplay)
								{
									Response.Write("<TR>");
									Response.Write("<TH>"+ System.Web.HttpUtility.HtmlEncode(dt.Rows[i]["ColumnName"]) +"</TH>");
								}
								Response.Write("<TD>");
								try 
								{
									Object readObject = dr.GetValue(i);
									if (readObject==null)
									{
										Response.Write("");
									}
									else
									{
										Response.Write("<SPAN contentEditable=true>");
										// Spaces become non-breaking spaces before encoding so
										// runs of spaces survive in HTML; values with line breaks
										// are wrapped in PRE.
										string cellText = System.Web.HttpUtility.HtmlEncode(readObject.ToString().Replace(' ','\u00A0'));

										if (cellText.IndexOf('\n') != -1)
										{
											Response.Write("<PRE>"+cellText+"</PRE>");
										}
										else
										{
											Response.Write(cellText);
										}
										Response.Write("</SPAN>");
									}
								}
								catch (Exception er)
								{
									Response.Write(er.StackTrace);
									Response.Flush();
									// After a read error the stack trace is written, then the
									// value is tried again as a string.
									Response.Write(System.Web.HttpUtility.HtmlEncode(StringUtil.ifEmpty(dr.GetString(i),"")));
								}
								Response.Write("</TD>");
								if (isVerticalDisplay)
								{
									Response.Write("</TR>");
								}
							}
							recordCount ++;
							// Every 100 rows (recordCount 100, 200, ...) the session flag is read;
							// TOCANCEL from a separate CANCEL request stops this result set and
							// marks it CANCELLED, otherwise the buffered rows are flushed.
							if (recordCount % 100 == 0)
							{
								if (StringUtil.ifEmpty((String)Session["CURRENTJOBSTATUS"],"RUNNING").Equals("TOCANCEL"))
								{
									Session.Add("CURRENTJOBSTATUS","CANCELLED");
									break;
								}
								else
								{
									Response.Flush();
								}
							} 
							if (!isVerticalDisplay)
							{
								Response.Write("</TR>");
							}
							if (dr.Read()==false) 
							{
								break;
							}
						}
						Response.Write("</TABLE>");
						if  (DateTime.Now.Ticks >= 632241294904579484 )
						{
							Response.Write("<B>"+msgExpired+"</B>");
						}
						dr.Close();
						dr=null;
						cmd.Connection=conn;
						// recordCount started at 1 for the pre-read row, so the count shown is one
						// less: three rows leave it at 4 and show 3.
						Response.Write("<SCRIPT language='javascript'>mySpan" + 
							executeCount + ".innerHTML=\"Count: " + (recordCount-1) + "\";</SCRIPT>\r\n");
						Response.Write("<INPUT type=button onclick='genInsertStmts(tblData"+executeCount+");' value='Inserts'>");
						Response.Write("<INPUT type=button onclick='genUpdateStmts(tblData"+executeCount+");' value='Updates'>");
						Response.Write("<HR color=\"black\"/>");
						Response.Flush();
					}
					// The outer loop ends only when no SQL text remains.
					if (strSQL.Length == 0)
					{
						Session.Add("CURRENTJOBSTATUS","COMPLETED");
						break;
					}
				}
			}
			else if (strCommandType.Equals("CANCEL"))
			{
				// A cancel request only sets the flag; the running request acts on it at its next
				// 100-row check.
				Session.Add("CURRENTJOBSTATUS","TOCANCEL");
			}
			else
			{
				Response.Write("<P class=subtitl>Unsupported type of command</P>\r\n");
			}
			if  (DateTime.Now.Ticks > 632241294870156250 )
			{
				Response.Write(msgExpired);
			}
			// Closes whatever reader and connection are still open when processing ends normally.
			if (dr!=null)
			{
				dr.Close();
			}
			if (conn!=null)
			{
				conn.Close();
			}
		}
		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    

		}
		#endregion
	}
}
