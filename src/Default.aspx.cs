/*
 * Code-behind for a page that reconfigures Windows Azure Diagnostics on every instance of the
 * NinjaWebSite role and queries the Service Management API. Each diagnostics handler builds its
 * own DeploymentDiagnosticManager from the DiagnosticsConnectionString setting and the deployment
 * ID in txtDeploymentID. Page_Load fills that box on first load, so the handlers share no state
 * beyond it. The services handler makes two certificate-authenticated REST calls and writes both
 * XML replies into litServicesList.
 */
namespace NinjaWebSite
{
    using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Security.Cryptography.X509Certificates;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Xml.Linq;
	using Microsoft.WindowsAzure.Diagnostics.Management;
	using Microsoft.WindowsAzure.Diagnostics;
	using Microsoft.WindowsAzure.ServiceRuntime;

    public partial class _Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Both trace lines run on every load, postbacks included, so each request gives one
            // Information and one Critical entry for the diagnostics monitor to collect.
            System.Diagnostics.Trace.WriteLine(string.Format("Sample. Page loaded on {0}", DateTime.Now), "Information");
            System.Diagnostics.Trace.WriteLine("Sample. Failed to connect to database.", "Critical");
			// Filling the box only on the first request keeps any deployment ID the user typed
			// across postbacks.
			if (!this.IsPostBack)
			{
				this.txtDeploymentID.Text = RoleEnvironment.DeploymentId;
			}
        }

        protected void btnAddCPU_Click(object sender, EventArgs e)
        {
            // The manager targets whatever deployment ID the text box holds at click time. That is
            // the current deployment unless the user edited it.
            var deploymentDiagnosticManager = new DeploymentDiagnosticManager(
                RoleEnvironment.GetConfigurationSettingValue("DiagnosticsConnectionString"), this.txtDeploymentID.Text);

            IEnumerable<RoleInstanceDiagnosticManager> roleInstanceDiagnosticManagers =
                deploymentDiagnosticManager.GetRoleInstanceDiagnosticManagersForRole("NinjaWebSite");

            // One configuration object is shared by all instances, sampling total CPU every 5
            // seconds.
            PerformanceCounterConfiguration perfcfg = new PerformanceCounterConfiguration
            {
                CounterSpecifier = @"\Processor(_Total)\% Processor Time",
                SampleRate = TimeSpan.FromSeconds(5.0)
            };

            foreach (RoleInstanceDiagnosticManager roleInstanceDiagnosticManager in roleInstanceDiagnosticManagers)
            {
                // The configuration is read, changed and written back for each instance, so its
                // existing settings are kept and only the counter list grows.
                var dmc = roleInstanceDiagnosticManager.GetCurrentConfiguration();
                dmc.PerformanceCounters.DataSources.Add(perfcfg);
                roleInstanceDiagnosticManager.SetCurrentConfiguration(dmc);
            }
        }

        protected void btnIISLogs_Click(object sender, EventArgs e)
        {
            var deploymentDiagnosticManager = new DeploymentDiagnosticManager(
                RoleEnvironment.GetConfigurationSettingValue("DiagnosticsConnectionString"), this.txtDeploymentID.Text);

            IEnumerable<RoleInstanceDiagnosticManager> roleInstanceDiagnosticManagers =
                deploymentDiagnosticManager.GetRoleInstanceDiagnosticManagersForRole("NinjaWebSite");

            foreach (RoleInstanceDiagnosticManager roleInstanceDiagnosticManager in roleInstanceDiagnosticManagers)
            {
                var dmc = roleInstanceDiagnosticManager.GetCurrentConfiguration();
                // A one-minute period makes each instance push its log buffer to storage every
                // minute.
                dmc.Logs.ScheduledTransferPeriod = TimeSpan.FromMinutes(1.0);
                roleInstanceDiagnosticManager.SetCurrentConfiguration(dmc);
            }
        }

        protected void btnOnDemandTransfer_Click(object sender, EventArgs e)
        {
            var deploymentDiagnosticManager = new DeploymentDiagnosticManager(
                RoleEnvironment.GetConfigurationSettingValue("DiagnosticsConnectionString"), this.txtDeploymentID.Text);

            IEnumerable<RoleInstanceDiagnosticManager> roleInstanceDiagnosticManagers =
                deploymentDiagnosticManager.GetRoleInstanceDiagnosticManagersForRole("NinjaWebSite");

            // Only the performance counter buffer is transferred on demand.
            DataBufferName dataBufferName = DataBufferName.PerformanceCounters;

            OnDemandTransferOptions onDemandTransferOptions = new OnDemandTransferOptions();
            // The window is the last hour: a click at 14:00 UTC covers 13:00 to 14:00. The two
            // UtcNow reads can differ slightly.
            onDemandTransferOptions.From = DateTime.UtcNow - TimeSpan.FromHours(1.0);
            onDemandTransferOptions.To = DateTime.UtcNow;
            // Azure storage queue names must be lowercase, and the completion notice for each
            // transfer is posted to this queue.
            onDemandTransferOptions.NotificationQueueName = this.txtNotificationQueueName.Text.ToLower();

            foreach (RoleInstanceDiagnosticManager roleInstanceDiagnosticManager in roleInstanceDiagnosticManagers)
            {
                // The call returns at once with a request ID while the transfer runs on the
                // instance.
                var requestId = roleInstanceDiagnosticManager.BeginOnDemandTransfer(dataBufferName, onDemandTransferOptions);
				System.Diagnostics.Trace.WriteLine("on demand started:" + requestId.ToString(), "Information");
            }
        }

        protected void btnGetServices_Click(object sender, EventArgs e)
        {
            // Create web request for services
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(RoleEnvironment.GetConfigurationSettingValue("ServiceManagementUrl")+this.txtSubId.Text+"/services/hostedservices");
            // The Service Management API requires an x-ms-version header on every request.
            request.Headers.Add("x-ms-version:2009-10-01");           

            // Add certificate to request
			request.ClientCertificates.Add(X509Certificate.CreateFromCertFile(RoleEnvironment.GetConfigurationSettingValue("ServiceManagementCertificate")));
            
			// Get response
            Stream responseStream = request.GetResponse().GetResponseStream();
            
			// Parse throws if the body is not well-formed XML, and ToString then re-serializes it
			// indented for display.
			XDocument document = XDocument.Parse(new StreamReader(responseStream).ReadToEnd());
			responseStream.Close();
            // This replaces any earlier output, and the storage section below appends to it.
            this.litServicesList.Text = "services<br />" + document.ToString();

			// Create web request for storage
            HttpWebRequest request2 = (HttpWebRequest)WebRequest.Create(RoleEnvironment.GetConfigurationSettingValue("ServiceManagementUrl")+this.txtSubId.Text+"/services/storageservices");
            request2.Headers.Add("x-ms-version:2009-10-01");           

            // Add certificate to request
			request2.ClientCertificates.Add(X509Certificate.CreateFromCertFile(RoleEnvironment.GetConfigurationSettingValue("ServiceManagementCertificate")));
            
			// Get response
            Stream response2Stream = request2.GetResponse().GetResponseStream();
            
			XDocument document2 = XDocument.Parse(new StreamReader(response2Stream).ReadToEnd());
			response2Stream.Close();
            this.litServicesList.Text = this.litServicesList.Text + "<br />storage accounts<br />" + document2.ToString();

        }
    }
}
