// Replacement for the maker's Calbevia.DotNet.WindowsServiceHost (not available): the MEF discovery of service modules,
// their metadata and base class, and the base address helpers.
using System;
using System.Collections.Generic;
using System.Composition;
using System.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using Calbevia.DotNet.Composition;

namespace Calbevia.DotNet.WindowsServiceHost
{
    public enum WindowsServiceHostServiceStartMode
    {
        Automatic,
        Manual,
        Disabled,
    }

    /// <summary>
    /// The program that hosts the service modules
    /// </summary>
    public interface IWindowsServiceHost
    {
        IEnumerable<string> BaseAddresses { get; }

        CompositionHost Container { get; set; }
    }

    public interface IWindowsServiceHostStartable
    {
        void OnStart(params string[] astrBaseAddresses);

        void OnStop();
    }

    public interface IWindowsServiceHostInfo
    {
        string ServiceVersion { get; }
        string ServiceName { get; }
        string DisplayName { get; }
        WindowsServiceHostServiceStartMode StartMode { get; }
        string ServiceRelativeUri { get; }
        string[] ServiceGroups { get; }
    }

    /// <summary>
    /// Exports a service module with its metadata
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    [MetadataAttribute]
    public class WindowsServiceHostInfoAttribute : ExportAttribute, IWindowsServiceHostInfo
    {
        public WindowsServiceHostInfoAttribute(IDictionary<string, object> init) : base(typeof(ServiceBase))
        {
            object o;
            ServiceVersion = init.TryGetValue(nameof(ServiceVersion), out o) ? o as string : null;
            ServiceName = init.TryGetValue(nameof(ServiceName), out o) ? o as string : null;
            DisplayName = init.TryGetValue(nameof(DisplayName), out o) ? o as string : null;
            StartMode = init.TryGetValue(nameof(StartMode), out o) && o != null ? (WindowsServiceHostServiceStartMode)o : WindowsServiceHostServiceStartMode.Automatic;
            ServiceRelativeUri = init.TryGetValue(nameof(ServiceRelativeUri), out o) ? o as string : null;
            ServiceGroups = init.TryGetValue(nameof(ServiceGroups), out o) ? o as string[] : null;
        }

        public WindowsServiceHostInfoAttribute(string strVersion, string strServiceName, string strDisplayName, WindowsServiceHostServiceStartMode eStartMode, string strRelativeUri, string[] astrGroups) : base(typeof(ServiceBase))
        {
            ServiceVersion = strVersion;
            ServiceName = strServiceName;
            DisplayName = strDisplayName;
            StartMode = eStartMode;
            ServiceRelativeUri = strRelativeUri;
            ServiceGroups = astrGroups;
        }

        public string ServiceVersion { get; private set; }
        public string ServiceName { get; private set; }
        public string DisplayName { get; private set; }
        public WindowsServiceHostServiceStartMode StartMode { get; private set; }
        public string ServiceRelativeUri { get; private set; }
        public string[] ServiceGroups { get; private set; }
    }

    /// <summary>
    /// Hands the service control manager's start and stop on to the public calls of a service module
    /// </summary>
    public abstract class WindowsServiceHostServiceBase : ServiceBase
    {
        protected override void OnStart(string[] args)
        {
            StartModule(args);
        }

        protected override void OnStop()
        {
            StopModule();
        }

        internal abstract void StartModule(string[] args);

        internal abstract void StopModule();
    }

    /// <summary>
    /// Base class of a service module: started and stopped by the host, in console mode or as a service
    /// </summary>
    public abstract class WindowsServiceHostStartableBase : WindowsServiceHostServiceBase, IWindowsServiceHostStartable, IWindowsServiceHostInfo
    {
        protected WindowsServiceHostStartableBase()
        {
            Info = GetType().GetCustomAttribute<WindowsServiceHostInfoAttribute>(false);
            ServiceName = Info?.ServiceName;
        }

        private WindowsServiceHostInfoAttribute Info { get; }

        public IWindowsServiceHost ServiceHost { get; set; }

        public string ServiceVersion => Info?.ServiceVersion;
        public string DisplayName => Info?.DisplayName;
        public WindowsServiceHostServiceStartMode StartMode => Info?.StartMode ?? WindowsServiceHostServiceStartMode.Automatic;
        public string ServiceRelativeUri => Info?.ServiceRelativeUri;
        public string[] ServiceGroups => Info?.ServiceGroups;

        public new virtual void OnStart(params string[] astrBaseAddresses)
        {
        }

        public new virtual void OnStop()
        {
        }

        internal override void StartModule(string[] args)
        {
            OnStart(args);
        }

        internal override void StopModule()
        {
            OnStop();
        }
    }

    public class InvalidServiceGroupException : Exception
    {
        public InvalidServiceGroupException(string strServiceGroup) : base($"Invalid service group {strServiceGroup}")
        {
            ServiceGroup = strServiceGroup;
        }

        public string ServiceGroup { get; private set; }
    }

    /// <summary>
    /// Discovers the service modules and creates them by group
    /// </summary>
    public partial class WindowsServicesManager
    {
        public const string AllServiceGroups = "All";

        public static CompositionHost Container { get; private set; }

        [ImportMany]
        public IEnumerable<ExportFactory<ServiceBase, WindowsServiceHostInfoAttribute>> ServiceFactories { get; set; } = Enumerable.Empty<ExportFactory<ServiceBase, WindowsServiceHostInfoAttribute>>();

        /// <summary>
        /// Scans the folders for service module assemblies signed with a trusted key and composes their exports
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WindowsServicesManager DiscoverServiceFactories(Func<ContainerConfiguration, ContainerConfiguration> fnConfigure, IEnumerable<Tuple<string, bool>> aFolders, IEnumerable<string> aDependencyFolders, string strEmbeddedKeyResourcesPrefix, string strNLogConfigFilePath)
        {
            var oCaller = Assembly.GetCallingAssembly();
            var aDiscovered = AssemblyScanner.DiscoverStrongExportAssembliesInAnotherAppDomain(oCaller.GetName(false), typeof(WindowsServiceHostInfoAttribute), aFolders, aDependencyFolders, "*.dll", GetTrustedKeys(oCaller, strEmbeddedKeyResourcesPrefix), strNLogConfigFilePath);

            AssemblyResolver.Create(aDiscovered.Select(a => Path.GetDirectoryName(a.Item2)).Union(aDependencyFolders).Distinct().ToArray());

            Container = fnConfigure(new ContainerConfiguration().WithAssemblies(aDiscovered.Select(a => Assembly.LoadFrom(a.Item2)))).CreateContainer();
            Container.SatisfyImports(this);
            return this;
        }

        /// <summary>
        /// The public keys of the embedded .snk resources with the prefix, and the caller's own key
        /// </summary>
        private static byte[][] GetTrustedKeys(Assembly oCaller, string strPrefix)
        {
            var aKeys = oCaller.GetManifestResourceNames().Where(s => !string.IsNullOrEmpty(strPrefix) && s.StartsWith(strPrefix) && s.EndsWith(".snk")).Select(s =>
            {
                using (var oStream = oCaller.GetManifestResourceStream(s))
                using (var oMemory = new MemoryStream())
                {
                    oStream.CopyTo(oMemory);
                    return oMemory.ToArray();
                }
            });
            return aKeys.Concat(new[] { oCaller.GetName(false).GetPublicKey() }).ToArray();
        }

        public IDictionary<string, IEnumerable<ExportFactory<ServiceBase, WindowsServiceHostInfoAttribute>>> GetServiceFactoriesByGroup()
        {
            return ServiceFactories.SelectMany(f => (f.Metadata.ServiceGroups ?? new string[0]).Select(g => Tuple.Create(g, f)))
                .GroupBy(t => t.Item1, t => t.Item2)
                .OrderBy(g => g.Key)
                .ToDictionary(g => g.Key, g => (IEnumerable<ExportFactory<ServiceBase, WindowsServiceHostInfoAttribute>>)g.ToList());
        }

        /// <summary>
        /// Creates the services of the group ("All": every group) and hands them the host
        /// </summary>
        public ServiceBase[] GetServicesByGroup(string strGroup, IWindowsServiceHost oHost)
        {
            IEnumerable<ExportFactory<ServiceBase, WindowsServiceHostInfoAttribute>> aFactories;
            if (string.Equals(strGroup, AllServiceGroups, StringComparison.OrdinalIgnoreCase))
            {
                aFactories = ServiceFactories;
            }
            else if (!GetServiceFactoriesByGroup().TryGetValue(strGroup, out aFactories))
            {
                throw new InvalidServiceGroupException(strGroup);
            }
            return aFactories.Select(f =>
            {
                var oService = f.CreateExport().Value;
                if (oService is WindowsServiceHostStartableBase oStartable)
                {
                    oStartable.ServiceHost = oHost;
                }
                return oService;
            }).ToArray();
        }
    }

    public static class WindowsServiceHostHelpers
    {
        /// <summary>
        /// The distinct base addresses, each ending with a slash when asked (as HTTP listener prefixes do) or without it
        /// </summary>
        public static string[] GetServicesBaseAddresses(IEnumerable<string> astrBaseAddresses, bool fTrailingSlash)
        {
            return astrBaseAddresses.Select(a => a.TrimEnd('/') + (fTrailingSlash ? "/" : string.Empty)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    public static class WindowsServiceHostServiceHelpers
    {
        /// <summary>
        /// The address of a service module under each common base address: {base}/{relative URI}
        /// </summary>
        public static string[] ComposeODataServiceAddressesFromCommonBaseAddresses(IEnumerable<string> astrBaseAddresses, string strRelativeUri)
        {
            return astrBaseAddresses.Select(a => $"{a.TrimEnd('/')}/{strRelativeUri.Trim('/')}").ToArray();
        }
    }
}
