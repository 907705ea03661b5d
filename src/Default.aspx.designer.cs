namespace NinjaWebSite
{
    public partial class _Default
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.TextBox txtDeploymentID;

        protected global::System.Web.UI.WebControls.Button btnAddCPU;

        protected global::System.Web.UI.WebControls.Button btnIISLogs;

        protected global::System.Web.UI.WebControls.TextBox txtNotificationQueueName;

        protected global::System.Web.UI.WebControls.Button btnOnDemandTransfer;

        protected global::System.Web.UI.WebControls.TextBox txtSubId;

        protected global::System.Web.UI.WebControls.Button btnGetServices;

        protected global::System.Web.UI.WebControls.Literal litServicesList;
    }
}
