/*
 * Runs once per instance start. It begins from the default diagnostics configuration, adds an
 * available-memory counter sampled every 5 seconds and transferred each minute, and starts the
 * diagnostic monitor. It then subscribes to role changes so that a configuration setting change
 * restarts the instance instead of being applied in place.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.WindowsAzure.Diagnostics;
using Microsoft.WindowsAzure.Diagnostics.Management;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace NinjaWebSite
{
	using System.Web.UI;
	using System.Web.UI.WebControls;
	
	public class WebRole : RoleEntryPoint
	{
		public override bool OnStart()
		{
			var diagnosticMonitorConfiguration = DiagnosticMonitor.GetDefaultInitialConfiguration();
			PerformanceCounterConfiguration perfcounter = new PerformanceCounterConfiguration
			{
				CounterSpecifier = @"\Memory\Available MBytes",
				SampleRate = TimeSpan.FromSeconds(5.0)
			};
			diagnosticMonitorConfiguration.PerformanceCounters.DataSources.Add(perfcounter);
			diagnosticMonitorConfiguration.PerformanceCounters.ScheduledTransferPeriod = TimeSpan.FromMinutes(1.0);
			// A zero period means diagnostic infrastructure logs are not transferred on a
			// schedule.
			diagnosticMonitorConfiguration.DiagnosticInfrastructureLogs.ScheduledTransferPeriod = TimeSpan.FromMinutes(0.0);
			DiagnosticMonitor.Start("DiagnosticsConnectionString", diagnosticMonitorConfiguration);
			RoleEnvironment.Changing += this.RoleEnvironmentChanging;
          
			return base.OnStart();
		}

		/// <summary>
		/// Other change kinds, such as topology changes, pass through without a restart.
		/// </summary>
		private void RoleEnvironmentChanging(object sender, RoleEnvironmentChangingEventArgs e)
		{
			// If a configuration setting is changing
			if (e.Changes.Any(change => change is RoleEnvironmentConfigurationSettingChange))
			{
				// Set e.Cancel to true to restart this role instance
				e.Cancel = true;
			}
		}
	}
}
