<%@ Page Language="C#" Inherits="SQLIdl.WebForm1" AutoEventWireup="false" %>
<HTML>
	<HEAD>
		<TITLE>SQLIdl</TITLE>
		<SCRIPT language="javascript">
		function selectAllRows(tbl)
		{
			for (var i=1;i<tbl.rows.length;i++)
			{
				tbl.rows[i].cells[0].getElementsByTagName("INPUT")[0].checked=tbl.rows[0].cells[0].getElementsByTagName("INPUT")[0].checked;
			}
		}
		function genStmts(tbl,makeStmt)
		{
			var cols=[],stmts=[];
			for (var j=1;j<tbl.rows[0].cells.length;j++)
			{
				cols.push(tbl.rows[0].cells[j].innerText);
			}
			for (var i=1;i<tbl.rows.length;i++)
			{
				var cells=tbl.rows[i].cells,vals=[];
				if (!cells[0].getElementsByTagName("INPUT")[0].checked)
				{
					continue;
				}
				for (var j=1;j<cells.length;j++)
				{
					vals.push("'"+cells[j].innerText.replace(/\u00A0/g," ").replace(/'/g,"''")+"'");
				}
				stmts.push(makeStmt(tbl.getAttribute("firstTable"),cols,vals));
			}
			DBFrm.sqlText.value=stmts.join("\n");
		}
		function genInsertStmts(tbl)
		{
			genStmts(tbl,function(table,cols,vals)
			{
				return "INSERT INTO "+table+" ("+cols.join(", ")+") VALUES ("+vals.join(", ")+");";
			});
		}
		function genUpdateStmts(tbl)
		{
			genStmts(tbl,function(table,cols,vals)
			{
				var sets=[];
				for (var j=1;j<cols.length;j++)
				{
					sets.push(cols[j]+"="+vals[j]);
				}
				return "UPDATE "+table+" SET "+sets.join(", ")+" WHERE "+cols[0]+"="+vals[0]+";";
			});
		}
		</SCRIPT>
	</HEAD>
	<BODY>
		<FORM name="DBFrm" id="DBFrm" method="post" action="WebForm1.aspx">
			Env <INPUT type="text" name="env" value="def">
			Driver <INPUT type="text" name="driver">
			Connection string <INPUT type="text" name="dburl" size="60">
			Admin password <INPUT type="password" name="admpwd">
			<INPUT type="checkbox" name="verticalDisplay"> Vertical display<BR>
			<TEXTAREA name="sqlText" rows="10" cols="100"></TEXTAREA><BR>
			<INPUT type="hidden" name="commandType" value="EXECUTE">
			<INPUT type="submit" value="Execute">
		</FORM>
		<% ProcessSQL(); %>
	</BODY>
</HTML>
