<%@ Page Language="C#" AutoEventWireup="true" ContentType="text/html; charset=utf-8" Inherits="tenpay_med_aspx.paynotify" %>
<html>
<body>
    <form id="Form1" runat="server"></form>
</body>
</html>
