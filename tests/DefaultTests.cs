/*
 * Tests the page's code-behind against the stubbed fabric and local development storage. Each
 * test's constructor restores the configuration path, picks a new deployment id, captures Trace
 * output, starts the web role instances through the fabric and runs Page_Load. Tests then click
 * page buttons and read back every instance's diagnostics configuration blob through Stored,
 * counting how many instances show the expected change. The expected count of 2 is the Instances
 * count in the configuration file, which the last test rewrites to 3.
 */
namespace NinjaWebSite
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Web.UI.WebControls;
	using Microsoft.WindowsAzure.Diagnostics;
	using Microsoft.WindowsAzure.Diagnostics.Management;
	using Microsoft.WindowsAzure.ServiceRuntime;
	using Xunit;

	public class DefaultTests : _Default
	{
		/// <summary>
		/// Captured once, before any test changes it, so each constructor can point the variable
		/// back at the real file after the last test redirects it to a temporary copy.
		/// </summary>
		private static readonly string Configuration = Environment.GetEnvironmentVariable("AZURE_SERVICE_CONFIGURATION");
		private readonly StringWriter trace = new StringWriter();
		private readonly Fabric fabric;

		public DefaultTests()
		{
			Environment.SetEnvironmentVariable("AZURE_SERVICE_CONFIGURATION", Configuration);
			// A fresh deployment id per test puts this test's blobs under their own prefix in the
			// shared control container, so Stored sees only the instances this test started.
			Environment.SetEnvironmentVariable("AZURE_DEPLOYMENT_ID", Guid.NewGuid().ToString("N"));
			// Appending "/../.." to the file path resolves to the parent of the folder that holds
			// the configuration file.
			Directory.SetCurrentDirectory(Configuration + "/../..");
			System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(this.trace));
			// The constructor runs OnStart once for each configured instance, and each run writes
			// that instance's initial diagnostics configuration.
			this.fabric = new Fabric(typeof(WebRole));
			this.txtDeploymentID = new TextBox();
			this.txtNotificationQueueName = new TextBox { Text = "NinjaQueue" };
			this.txtSubId = new TextBox { Text = "3f2b8c4e-7d1a-4e5b-9c6f-0a1b2c3d4e5f" };
			this.litServicesList = new Literal();
			this.Page_Load(this, EventArgs.Empty);
		}

		[Fact]
		public void PageLoadShowsTheDeploymentAndTraces()
		{
			Assert.Equal(RoleEnvironment.DeploymentId, this.txtDeploymentID.Text);
			Assert.Matches("Information: Sample. Page loaded on .*\nCritical: Sample. Failed", this.trace.ToString());
			// Setting Page's private postback field makes the second Page_Load take the postback
			// path, which must leave the typed text in place.
			typeof(System.Web.UI.Page).GetField("isPostBack", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, true);
			this.txtDeploymentID.Text = "typed";
			this.Page_Load(this, EventArgs.Empty);
			Assert.Equal("typed", this.txtDeploymentID.Text);
		}

		[Fact]
		public void RoleStartStoresEachInstancesConfiguration()
		{
			Assert.Equal(2, this.Stored().Count(c => c.PerformanceCounters.DataSources.Single().CounterSpecifier == @"\Memory\Available MBytes" && c.PerformanceCounters.ScheduledTransferPeriod.TotalMinutes == 1));
		}

		[Fact]
		public void AddCpuAddsTheCounterToEveryInstance()
		{
			this.btnAddCPU_Click(this, EventArgs.Empty);
			Assert.Equal(2, this.Stored().Count(c => c.PerformanceCounters.DataSources[1].CounterSpecifier == @"\Processor(_Total)\% Processor Time"));
		}

		[Fact]
		public void IisLogsTransfersEveryInstancesLogsEveryMinute()
		{
			this.btnIISLogs_Click(this, EventArgs.Empty);
			Assert.Equal(2, this.Stored().Count(c => c.Logs.ScheduledTransferPeriod.TotalMinutes == 1));
		}

		[Fact]
		public void OnDemandTransferAsksEveryInstanceForTheLastHourOfCounters()
		{
			this.btnOnDemandTransfer_Click(this, EventArgs.Empty);
			var transfers = this.Stored().SelectMany(c => c.OnDemandTransfers);
			Assert.Equal(2, transfers.Count());
			Assert.All(transfers, t => Assert.Contains("on demand started:" + t.Key, this.trace.ToString()));
			// The expected text joins the buffer name, the queue name as the page stores it
			// ("NinjaQueue" in lower case) and the From–To window rounded to whole hours.
			Assert.All(transfers, t => Assert.Equal("PerformanceCounters ninjaqueue 1", t.Value.Item1 + " " + t.Value.Item2.NotificationQueueName + " " + Math.Round((t.Value.Item2.To - t.Value.Item2.From).TotalHours)));
		}

		[Fact]
		public void GetServicesListsTheSubscriptionsServicesEveryTime()
		{
			this.btnGetServices_Click(this, EventArgs.Empty);
			// The second click checks that the list is still produced when the button is used
			// again.
			this.btnGetServices_Click(this, EventArgs.Empty);
			Assert.Matches("(?s)^services<br />.*ninjaworker.*<br />storage accounts<br />.*ninjadata", this.litServicesList.Text);
		}

		[Fact]
		public void SettingChangeRestartsTheInstancesAndInstanceCountChangeDoesNot()
		{
			var changed = Path.GetTempFileName();
			this.btnAddCPU_Click(this, EventArgs.Empty);
			// A temporary copy is edited so the shared configuration file stays unchanged for
			// other tests.
			Environment.SetEnvironmentVariable("AZURE_SERVICE_CONFIGURATION", changed);
			File.WriteAllText(changed, File.ReadAllText(Configuration).Replace("count=\"2", "count=\"3"));
			// With only the instance count changed from 2 to 3, the test expects no restart, so
			// the two existing blobs still hold the CPU counter added above (2 data sources each).
			this.fabric.Check();
			Assert.Equal(2, this.Stored().Count(c => c.PerformanceCounters.DataSources.Count == 2));
			File.WriteAllText(changed, File.ReadAllText(changed).Replace("value=\"stubs", "value=\"./stubs"));
			// "stubs" and "./stubs" name the same path but differ as strings, so this is a setting
			// change; the test expects a restart of 3 instances, each storing the initial
			// configuration with 1 data source.
			this.fabric.Check();
			Assert.Equal(3, this.Stored().Count(c => c.PerformanceCounters.DataSources.Count == 1));
		}

		/// <summary>
		/// Lists the blobs under the prefix "deploymentId/NinjaWebSite/", which holds one blob per
		/// started instance, and deserializes each into its configuration.
		/// </summary>
		private DiagnosticMonitorConfiguration[] Stored() => new DeploymentDiagnosticManager("UseDevelopmentStorage=true", RoleEnvironment.DeploymentId)
			.GetRoleInstanceDiagnosticManagersForRole("NinjaWebSite").Select(m => m.GetCurrentConfiguration()).ToArray();
	}
}
