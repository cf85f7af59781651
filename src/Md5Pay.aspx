<%@ Page Language="C#" AutoEventWireup="true" ContentType="text/html; charset=utf-8" Inherits="tenpay_med_aspx.md5_pay" %>
<html>
<body>
    <form id="Form1" runat="server">
        <asp:Button ID="btPay" runat="server" Text="财付通付款" OnClick="btPay_Click" />
        <asp:Label ID="labErrmsg" runat="server" />
    </form>
</body>
</html>
