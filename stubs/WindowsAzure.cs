// Stand-in for the Windows Azure SDK 1.x (only what NinjaWebSite calls, stored in Azurite) and for its fabric.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Microsoft.WindowsAzure.Diagnostics.Management;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
	public abstract class RoleEntryPoint
	{
		public virtual bool OnStart() => true;
	}

	public class RoleEnvironmentChange { }

	/// <summary>
	/// Carries no ConfigurationSettingName, unlike the SDK class, so a Changing handler cannot tell
	/// which setting changed.
	/// </summary>
	public class RoleEnvironmentConfigurationSettingChange : RoleEnvironmentChange { }

	public class RoleEnvironmentTopologyChange : RoleEnvironmentChange { }

	public class RoleEnvironmentChangingEventArgs : CancelEventArgs
	{
		public List<RoleEnvironmentChange> Changes = new();
	}

	public static class RoleEnvironment
	{
		internal static string CurrentInstance;

		public static event EventHandler<RoleEnvironmentChangingEventArgs> Changing;

		public static string DeploymentId => Environment.GetEnvironmentVariable("AZURE_DEPLOYMENT_ID");

		/// <summary>
		/// A setting name missing from the configuration throws KeyNotFoundException here, whereas
		/// the SDK throws RoleEnvironmentException.
		/// </summary>
		public static string GetConfigurationSettingValue(string configurationSettingName) => Settings(ReadRole())[configurationSettingName];

		internal static XElement ReadRole() => XElement.Load(Environment.GetEnvironmentVariable("AZURE_SERVICE_CONFIGURATION")).Elements().Single();

		internal static Dictionary<string, string> Settings(XElement role) =>
			role.Descendants().Where(s => s.Name.LocalName == "Setting").ToDictionary(s => (string)s.Attribute("name"), s => (string)s.Attribute("value"));

		internal static int InstanceCount(XElement role) => (int)role.Elements().Single(e => e.Name.LocalName == "Instances").Attribute("count");

		internal static bool OnChanging(RoleEnvironmentChangingEventArgs e)
		{
			Changing?.Invoke(null, e);
			return e.Cancel;
		}
	}

	public class Fabric
	{
		private readonly Type roleType;
		private XElement role = RoleEnvironment.ReadRole();

		public Fabric(Type roleType)
		{
			this.roleType = roleType;
			this.Start();
		}

		public static void Main(string[] args)
		{
			var fabric = new Fabric(Assembly.LoadFrom(args[0]).GetTypes().Single(t => t.IsSubclassOf(typeof(RoleEntryPoint))));
			while (true)
			{
				Thread.Sleep(1000);
				fabric.Check();
			}
		}

		public void Check()
		{
			var before = this.role;
			var settingsBefore = RoleEnvironment.Settings(before);
			var settings = RoleEnvironment.Settings(this.role = RoleEnvironment.ReadRole());
			RoleEnvironmentChangingEventArgs e = new();
			e.Changes.AddRange(settingsBefore.Union(settings).Except(settingsBefore.Intersect(settings)).Select(s => s.Key).Distinct()
				.Select(name => new RoleEnvironmentConfigurationSettingChange()));

			if (RoleEnvironment.InstanceCount(before) != RoleEnvironment.InstanceCount(this.role))
			{
				e.Changes.Add(new RoleEnvironmentTopologyChange());
			}

			if (e.Changes.Count > 0 && RoleEnvironment.OnChanging(e))
			{
				Console.WriteLine("Restarting the role");
				this.Start();
			}
		}

		private void Start()
		{
			for (int i = 0; i < RoleEnvironment.InstanceCount(this.role); i++)
			{
				RoleEnvironment.CurrentInstance = string.Format("{0}/{0}_IN_{1}", this.role.Attribute("name").Value, i);
				((RoleEntryPoint)Activator.CreateInstance(this.roleType)).OnStart();
			}
		}
	}
}

namespace Microsoft.WindowsAzure.Diagnostics
{
	public enum DataBufferName { PerformanceCounters }

	public class DataBufferConfiguration
	{
		public TimeSpan ScheduledTransferPeriod;
		public List<PerformanceCounterConfiguration> DataSources = new();
	}

	public class PerformanceCounterConfiguration
	{
		public string CounterSpecifier;
		public TimeSpan SampleRate;
	}

	public class DiagnosticMonitorConfiguration
	{
		public DataBufferConfiguration PerformanceCounters = new();
		public DataBufferConfiguration Logs = new();
		public DataBufferConfiguration DiagnosticInfrastructureLogs = new();
		public Dictionary<Guid, Tuple<DataBufferName, OnDemandTransferOptions>> OnDemandTransfers = new();
	}

	public class OnDemandTransferOptions
	{
		public DateTime From, To;
		public string NotificationQueueName;
	}

	public static class DiagnosticMonitor
	{
		public static DiagnosticMonitorConfiguration GetDefaultInitialConfiguration() => new();

		/// <summary>
		/// Unlike the SDK, nothing here collects or transfers diagnostics data; the call only
		/// stores the configuration as a blob named after the deployment and the current instance.
		/// </summary>
		public static void Start(string diagnosticsStorageAccountConfigurationSettingName, DiagnosticMonitorConfiguration initialConfiguration)
		{
			var container = new DeploymentDiagnosticManager(RoleEnvironment.GetConfigurationSettingValue(diagnosticsStorageAccountConfigurationSettingName), null).Container;
			container.CreateIfNotExists();
			new RoleInstanceDiagnosticManager(container.GetBlockBlobReference(RoleEnvironment.DeploymentId + "/" + RoleEnvironment.CurrentInstance)).SetCurrentConfiguration(initialConfiguration);
		}
	}
}

namespace Microsoft.WindowsAzure.Diagnostics.Management
{
	public class DeploymentDiagnosticManager
	{
		internal readonly CloudBlobContainer Container;
		private readonly string deploymentId;

		public DeploymentDiagnosticManager(string storageConnectionString, string deploymentId)
		{
			this.Container = CloudStorageAccount.Parse(storageConnectionString).CreateCloudBlobClient().GetContainerReference("wad-control-container");
			this.deploymentId = deploymentId;
		}

		public IEnumerable<RoleInstanceDiagnosticManager> GetRoleInstanceDiagnosticManagersForRole(string roleName) =>
			this.Container.ListBlobs(this.deploymentId + "/" + roleName + "/").Select(blob => new RoleInstanceDiagnosticManager((CloudBlockBlob)blob)).ToList();
	}

	public class RoleInstanceDiagnosticManager
	{
		private readonly CloudBlockBlob blob;

		internal RoleInstanceDiagnosticManager(CloudBlockBlob blob)
		{
			this.blob = blob;
		}

		public DiagnosticMonitorConfiguration GetCurrentConfiguration() => JsonConvert.DeserializeObject<DiagnosticMonitorConfiguration>(this.blob.DownloadText());

		public void SetCurrentConfiguration(DiagnosticMonitorConfiguration newConfiguration) => this.blob.UploadText(JsonConvert.SerializeObject(newConfiguration));

		public Guid BeginOnDemandTransfer(DataBufferName sourceBufferName, OnDemandTransferOptions onDemandTransferOptions)
		{
			var requestId = Guid.NewGuid();
			var configuration = this.GetCurrentConfiguration();
			configuration.OnDemandTransfers.Add(requestId, Tuple.Create(sourceBufferName, onDemandTransferOptions));
			this.SetCurrentConfiguration(configuration);
			return requestId;
		}
	}
}
