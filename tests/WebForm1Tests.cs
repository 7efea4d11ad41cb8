/*
 * Integration tests for a web page that runs submitted SQL. A shared fixture starts the site from
 * the directory holding the serve script and polls the page until the form appears. It offers Get,
 * Post and Admin helpers over one HttpClient, and xUnit creates it once for the test class and
 * disposes it afterwards. Tests that need data drop and recreate their own distinctly named table
 * through Admin, since all of them share one server and database, then inspect the returned HTML.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace SQLIdl.Tests
{
	/// <summary>
	/// Starts the site with ./serve, as the README does, and stops it after the tests.
	/// </summary>
	public class Site : IDisposable
	{
		public const string Password="sqlidl-admin";
		public const string ConStr="Driver={PostgreSQL Unicode};Server=localhost;Database=sqlidl;Uid=sqlidl;Pwd=sqlidl";
		private readonly Process server;
		private readonly HttpClient client=new HttpClient();

		public Site()
		{
			string root=AppContext.BaseDirectory;
			// Climbs from the test output directory through its parents until it reaches the one
			// containing serve, which becomes the script's working directory.
			while (!File.Exists(Path.Combine(root,"serve")))
			{
				root=Path.GetDirectoryName(root);
			}
			server=Process.Start(new ProcessStartInfo("bash","serve") { WorkingDirectory=root });
			// Up to 180 tries one second apart, about three minutes; a refused connection surfaces
			// from .Result as AggregateException and is retried until the page renders the DBFrm
			// form.
			for (int i=0;i<180;i++)
			{
				try
				{
					if (Get().Contains("DBFrm"))
					{
						return;
					}
				}
				catch (AggregateException)
				{
				}
				Thread.Sleep(1000);
			}
			// Stops the already started process so it does not outlive a fixture that failed to
			// construct.
			Dispose();
			throw new Exception("The site did not start");
		}

		public string Get()
		{
			return client.GetStringAsync("http://localhost:8080/WebForm1.aspx").Result;
		}

		/// <summary>
		/// Extra fields are alternating name and value pairs applied after the defaults, so a pair
		/// can override commandType, as the cancel test does; an odd count would index past the
		/// array.
		/// </summary>
		public string Post(string sqlText,params string[] fields)
		{
			var form=new Dictionary<string,string> { { "sqlText",sqlText }, { "commandType","EXECUTE" } };
			for (int i=0;i<fields.Length;i+=2)
			{
				form[fields[i]]=fields[i+1];
			}
			var response=client.PostAsync("http://localhost:8080/WebForm1.aspx",new FormUrlEncodedContent(form)).Result;
			return response.Content.ReadAsStringAsync().Result;
		}

		public string Admin(string sqlText)
		{
			// Sends the admin password field, which the page requires before it runs write
			// statements.
			return Post(sqlText,"admpwd",Password);
		}

		public void Dispose()
		{
			// Kills the whole tree, because bash starts the server as a child process.
			server.Kill(true);
			server.WaitForExit();
		}
	}

	public class WebForm1Tests : IClassFixture<Site>
	{
		private const string Expired="This software is time limited.  It has expired";
		private readonly Site site;

		public WebForm1Tests(Site site)
		{
			this.site=site;
		}

		/// <summary>
		/// Passes when the select returns a column named id and at least one row, judged by the
		/// header cell and the absence of the empty-result message.
		/// </summary>
		private void Found(string select)
		{
			string html=site.Post(select);
			Assert.Contains("<TH>id</TH>",html);
			Assert.DoesNotContain("No records found",html);
		}

		[Fact]
		public void PageShowsTheForm()
		{
			string html=site.Get();
			Assert.Contains("name=\"DBFrm\"",html);
			foreach (string field in new[] { "env","driver","dburl","admpwd","verticalDisplay","sqlText","commandType" })
			{
				Assert.Contains("name=\""+field+"\"",html);
			}
		}

		[Fact]
		public void SelectShowsHeadersThenStopsAtTheTimeLimit()
		{
			site.Admin("drop table if exists t_rows; create table t_rows (id int, name varchar(20)); insert into t_rows values (1,'alpha')");
			string html=site.Post("select id, name from t_rows where id<2");
			// The echoed SQL comes back HTML-encoded, so < appears as &lt;, and the first table
			// name is reported in upper case.
			Assert.Contains("<DIV>select id, name from t_rows where id&lt;2</DIV>",html);
			Assert.Contains("Execute Time",html);
			Assert.Contains("firstTable='T_ROWS'",html);
			int headers=html.IndexOf("<TH>id</TH><TH>name</TH>");
			// The expiry notice must appear after the header row, and the next assertion shows no
			// row values are printed.
			Assert.True(headers>0 && html.IndexOf("<B>"+Expired+"</B>",headers)>headers);
			Assert.DoesNotContain("alpha",html);
		}

		[Fact]
		public void SelectFindingNothingSaysSo()
		{
			site.Admin("drop table if exists t_none; create table t_none (id int)");
			Assert.Contains("No records found",site.Post("select id from t_none"));
		}

		[Fact]
		public void WriteStatementsNeedThePassword()
		{
			site.Admin("drop table if exists t_write; create table t_write (id int, name varchar(20)); insert into t_write values (1,'a')");
			string writes="insert into t_write values (2,'b'); update t_write set name='z'; delete from t_write; truncate t_write; drop table t_write; alter table t_write add c int";
			foreach (string password in new[] { "","wrong" })
			{
				string html=site.Post(writes,"admpwd",password);
				// Splitting on the message and subtracting one counts its occurrences: each of the
				// six statements must be refused, for an empty and a wrong password alike.
				Assert.Equal(6,html.Split("SQL Command requires password").Length-1);
			}
			Found("select id from t_write where id=1 and name='a'");
			Assert.Contains("No records found",site.Post("select id from t_write where id=2"));

			// With the password, each kind of write is applied and then checked by a select.
			site.Admin("insert into t_write values (2,'b')");
			Found("select id from t_write where id=2");
			site.Admin("update t_write set name='y' where id=2");
			Found("select id from t_write where name='y'");
			site.Admin("delete from t_write where id=2");
			Assert.Contains("No records found",site.Post("select id from t_write where id=2"));
			site.Admin("truncate t_write");
			Assert.Contains("No records found",site.Post("select id from t_write where id=1"));
			site.Admin("drop table t_write");
			Assert.Contains("Error <B>",site.Post("select id from t_write"));
		}

		[Fact]
		public void StatementsSplitOnSemicolonsOutsideQuotes()
		{
			site.Admin("drop table if exists t_split; create table t_split (id int, name varchar(20))");
			// The semicolon inside 'x;y' must not split the statement, so both inserts succeed.
			string html=site.Admin("insert into t_split values (1,'x;y'); insert into t_split values (2,'b')");
			Assert.DoesNotContain("Error",html);
			Found("select id from t_split where name='x;y'");
			Found("select id from t_split where id=2");
			// A quote left open keeps the rest as one statement, and the database reports it.
			Assert.Contains("unterminated quoted string",site.Post("select 'a;"));
		}

		[Fact]
		public void StatementAfterOneWithNoRowsStillRuns()
		{
			site.Admin("drop table if exists t_after; create table t_after (id int)");
			// An empty result from the first statement must not stop the second from running.
			string html=site.Admin("select id from t_after; insert into t_after values (3)");
			Assert.Contains("No records found",html);
			Assert.DoesNotContain("Error",html);
			Found("select id from t_after where id=3");
		}

		[Fact]
		public void VerticalDisplayNumbersTheRecord()
		{
			site.Admin("drop table if exists t_vertical; create table t_vertical (id int); insert into t_vertical values (1)");
			Assert.Contains("Record No. : 1",site.Post("select id from t_vertical","verticalDisplay","on"));
		}

		[Fact]
		public void FormDriverAndConnectionStringOverrideTheEnvironment()
		{
			// An unknown env name still works because the form's driver and connection string are
			// used instead.
			Assert.Contains("<TH>one</TH>",site.Post("select 1 as one","env","nosuch","driver","ODBC","dburl",Site.ConStr));
		}

		[Theory]
		[InlineData("select id from t_missing","def","","relation &quot;t_missing&quot; does not exist")]
		[InlineData("select 1","nosuch","","Object reference")]
		[InlineData("select 1","def",Site.ConStr+"x","password authentication failed")]
		public void ErrorsShowTheirMessage(string sqlText,string env,string dburl,string message)
		{
			string html=site.Post(sqlText,"env",env,"dburl",dburl);
			Assert.Contains("Error <B>",html);
			Assert.Contains(message,html);
		}

		[Fact]
		public void CancelIsAcceptedAndOtherTypesAreNot()
		{
			// CANCEL with empty SQL is accepted, while any other command type is rejected.
			Assert.DoesNotContain("Unsupported type of command",site.Post("","commandType","CANCEL"));
			Assert.Contains("Unsupported type of command",site.Post("","commandType","OTHER"));
		}
	}
}
