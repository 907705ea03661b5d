<%@ Page Inherits="NinjaWebSite._Default" %>
<form id="form1" runat="server">
Deployment <asp:TextBox ID="txtDeploymentID" runat="server" />
<asp:Button ID="btnAddCPU" runat="server" Text="Add CPU" OnClick="btnAddCPU_Click" />
<asp:Button ID="btnIISLogs" runat="server" Text="IIS logs" OnClick="btnIISLogs_Click" />
Queue <asp:TextBox ID="txtNotificationQueueName" runat="server" />
<asp:Button ID="btnOnDemandTransfer" runat="server" Text="On-demand transfer" OnClick="btnOnDemandTransfer_Click" />
Subscription <asp:TextBox ID="txtSubId" runat="server" />
<asp:Button ID="btnGetServices" runat="server" Text="Get services" OnClick="btnGetServices_Click" />
<asp:Literal ID="litServicesList" runat="server" />
</form>
