<%@ Page Language="C#" Inherits="SQLIdl.WebForm1" AutoEventWireup="false" %>
<HTML>
	<HEAD>
		<TITLE>SQLIdl</TITLE>
	</HEAD>
	<BODY>
		<FORM name="DBFrm" id="DBFrm" method="post" action="WebForm1.aspx">
			Env <INPUT type="text" name="env">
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
