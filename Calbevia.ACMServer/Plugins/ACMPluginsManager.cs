using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using System.Composition;
using System.Composition.Hosting;
using System.Composition.Convention;

using Microsoft.Owin;

using Calbevia.DotNet.Logging;
using Calbevia.DotNet.Composition;

using Calbevia.ACMServer.Settings;

namespace Calbevia.ACMServer.Plugins
{
    #region ACMPluginsManager implementation
    /// <summary>
    /// Discovers the ACMS plugin assemblies, loads them into a MEF container and exposes the plugin factories and plugin instances.
    /// The container imports are satisfied by calling MEF SatisfyImports on this instance.
    /// </summary>
    class ACMPluginsManager
    {
        #region Public members

        private static ILog s_oLogger = LogManager.GetLogger(typeof(ACMPluginsManager));
        private static ILog Logger => s_oLogger;

        private static CompositionHost Container { get; set; } = null;

        /// <summary>
        /// Creates the container and discovers the plugins which export ACMSPluginInfoAttribute metadata and registers the plugin factories with the container
        /// </summary>
        /// <param name="astrLookIntoTheseFoldersForPlugins">The ACMPlugins folder and the relative discovery option per folder</param>
        /// <param name="astrLookIntoTheseFoldersForAssemblyDependencies">These are additional folders to be considered libraries probing folders</param>
        /// <returns></returns>
        public ACMPluginsManager DiscoverACMPluginFactories(IEnumerable<Tuple<string, bool>> astrLookIntoTheseFoldersForPlugins, IEnumerable<string> astrLookIntoTheseFoldersForAssemblyDependencies, string strEmbeddedKeyResourcePrefixForTrustedKeys = null)
        {
            // Discovery runs once per instance. A second call throws
            // ACMPluginFactoriesAlreadyDiscoveredException, which derives from
            // InvalidOperationException, so callers can tell a repeated call apart from a real
            // failure.
            if (IsACMPluginFactoriesDiscovered == false)
            {
                List<Tuple<AssemblyName, string>> discoveredPlugins = new List<Tuple<AssemblyName, string>>();

                //MEF conventions
                var conventions = new ConventionBuilder();
                // Any type derived from IACMSPluginContainer is exported under that contract even
                // without ACMSPluginInfoAttribute. ACMSPluginInfoAttribute is itself an
                // ExportAttribute for the same contract.
                conventions.ForTypesDerivedFrom<IACMSPluginContainer>().Export<IACMSPluginContainer>();

                // GetCallingAssembly names the assembly that called this method.
                // GetTrustedServiceKeys uses GetExecutingAssembly, which is this one. Each result
                // pairs an AssemblyName with a file path, and only the path is used below, by
                // Assembly.LoadFrom.
                discoveredPlugins = AssemblyScanner.DiscoverStrongExportAssembliesInAnotherAppDomain(Assembly.GetCallingAssembly().GetName(false), typeof(ACMSPluginInfoAttribute), astrLookIntoTheseFoldersForPlugins, astrLookIntoTheseFoldersForAssemblyDependencies, "*.dll", GetTrustedServiceKeys(strEmbeddedKeyResourcePrefixForTrustedKeys), VideoOSACMServerSettings.NLogConfigFilePath);

                // When the AssemblyResolver.Instance has not been instantiated, the folders passed to AssemblyResolver.Create will replace them all
                // When the AssemblyResolver.Instance has been instantiated previously and had been probing for assemblies,
                // the folders passed to AssemblyResolver.Create will be added to the ones AssemblyResolver.Instance knows about. 
                AssemblyResolver.Create(AssemblyResolver.Instance != null ? AssemblyResolver.Instance.DiscoveryFolders.Union(astrLookIntoTheseFoldersForPlugins.Select(t => t.Item1)).Union(astrLookIntoTheseFoldersForAssemblyDependencies).Distinct().ToArray() : astrLookIntoTheseFoldersForPlugins.Select(t => t.Item1).Union(astrLookIntoTheseFoldersForAssemblyDependencies).ToArray());

                //Load ACMS plugin assemblies into MEF container
                IEnumerable<Assembly> extResolvedAssemblies = discoveredPlugins.Select(a => Assembly.LoadFrom(a.Item2));
                // The Select above is deferred, so Assembly.LoadFrom runs only when the container
                // configuration enumerates it. That happens after AssemblyResolver.Create, so the
                // plugin and dependency folders are already known when the plugin assemblies and
                // their dependencies load.
                Container = new ContainerConfiguration().WithAssemblies(extResolvedAssemblies, conventions).CreateContainer();

                // Scan the container during which it builds the list of exported ACMS plugin containers
                Container.SatisfyImports(this);

                // The flag is set only after the container is built and the imports are satisfied.
                // If any earlier step throws, it stays false and discovery can be called again.
                IsACMPluginFactoriesDiscovered = true;
            }
            else
            {
                throw new ACMPluginFactoriesAlreadyDiscoveredException();
            }
            // Returns this instance so discovery can be chained with reading the plugins.
            return this;
        }
        #endregion

        #region Discovered plugins 
        
        private List<ExportFactory<IACMSPluginContainer, ACMSPluginInfoAttribute>> m_manualServiceFactories = new List<ExportFactory<IACMSPluginContainer, ACMSPluginInfoAttribute>>();

        /// <summary>
        /// ExportFactory for each annotated type that exports IACMSPluginContainer
        /// </summary>
        [ImportMany]
        public IEnumerable<ExportFactory<IACMSPluginContainer, ACMSPluginInfoAttribute>> ACMPluginFactories { get; set; } = null;

        /// <summary>
        /// Lazy exports annotated with IACMSPluginContainer be created from the factories
        /// </summary>
        public IEnumerable<Lazy<Export<IACMSPluginContainer>>> ACMPluginExports
        {
            get
            {
                // The list is built once, on the first read. Read it only after
                // DiscoverACMPluginFactories: before that ACMPluginFactories is null and Select
                // throws ArgumentNullException.
                if (m_aExport == null)
                {
                    // ToList keeps one Lazy per factory, so each CreateExport runs at most once
                    // and ACMPlugins returns the same Export objects on every enumeration. Without
                    // it, every enumeration would create new plugin exports.
                    m_aExport = ACMPluginFactories.Select(e => new Lazy<Export<IACMSPluginContainer>>(() => e.CreateExport())).ToList();
                }
                return m_aExport;
            }
        }
        private IEnumerable<Lazy<Export<IACMSPluginContainer>>> m_aExport = null;

        /// <summary>
        /// The IACMSPluginContainers from the export factories
        /// </summary>
        public IEnumerable<Export<IACMSPluginContainer>> ACMPlugins => ACMPluginExports.Select(e => e.Value);

        /// <summary>
        /// Returns the contents of every embedded resource of this assembly whose name starts with
        /// the prefix and ends with ".snk", plus this assembly's public key. A null or empty prefix
        /// gives only the public key.
        /// </summary>
        private static byte[][] GetTrustedServiceKeys(string strEmbeddedKeyResourcesPrefix)
        {
            var asm = Assembly.GetExecutingAssembly();

            byte[][] keys = !string.IsNullOrEmpty(strEmbeddedKeyResourcesPrefix) ?
                asm.GetManifestResourceNames().Where(s => s.StartsWith(strEmbeddedKeyResourcesPrefix) && s.EndsWith(".snk")).Select(
                    s =>
                    {
                        byte[] key = null;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // The names come from GetManifestResourceNames, so each resource
                            // exists and the stream is never null here.
                            using (var resourceStream = asm.GetManifestResourceStream(s))
                            {
                                resourceStream.CopyTo(ms);
                                ms.Seek(0, System.IO.SeekOrigin.Begin);
                            }
                            key = ms.ToArray();
                        }
                        return key;
                    }).ToArray() : Enumerable.Empty<byte[]>().ToArray();

            // This assembly's own public key is always included. Union compares byte arrays by
            // reference, so arrays with equal contents are not merged.
            byte[][] finalKeys = keys.Union(new[] { asm.GetName(false).GetPublicKey() }).ToArray();

            return finalKeys;
        }


        /// <summary>
        /// Flag indicating we scanned and probed ACMS assemblies as were successful in loading the ACMSPluginInfoAttribute metadata into Container
        /// </summary>
        public bool IsACMPluginFactoriesDiscovered { get; private set; } = false;
        #endregion
    }
    #endregion

    #region ACMPluginFactoriesAlreadyDiscoveredException implementation
    /// <summary>
    /// A class derived from InvalidOperationException for disambiguating the exceptions thrown by ACMPluginsManager.DiscoverACMPluginFactories in which 
    /// nothing was really broken but it was attempted to call when it was not necessary
    /// </summary>
    public class ACMPluginFactoriesAlreadyDiscoveredException : InvalidOperationException
    {
        public ACMPluginFactoriesAlreadyDiscoveredException() : base()
        {
        }
        public ACMPluginFactoriesAlreadyDiscoveredException(string message) : base(message)
        {
        }

        public ACMPluginFactoriesAlreadyDiscoveredException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
    #endregion

    #region ACMS Service Attribute implementation
    /// <summary>
    /// MetadataAttribute makes MEF publish the public properties below as export metadata. The
    /// dictionary constructor lets MEF build this type as the metadata view for
    /// ExportFactory&lt;IACMSPluginContainer, ACMSPluginInfoAttribute&gt;.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    [MetadataAttribute]
    /// <summary>
    /// Class used by ACMSs to specify the metadata about the ACMSs.  This enables us to discover the ACMSs at runtime.
    /// </summary>
    public class ACMSPluginInfoAttribute : ExportAttribute, IACMSPluginInfo
    {
        /// <summary>
        /// A missing key leaves its property null, and so does a value of another type, because of
        /// "as". A null dictionary throws NullReferenceException.
        /// </summary>
        public ACMSPluginInfoAttribute(IDictionary<string, object> init) : base(typeof(IACMSPluginContainer))
        {
            if (init.ContainsKey("PluginId"))
                PluginId = init["PluginId"] as string;
            if (init.ContainsKey("PluginVersion"))
                PluginVersion = init["PluginVersion"] as string;
            if (init.ContainsKey("PluginName"))
                PluginName = init["PluginName"] as string;
            if (init.ContainsKey("PluginManufacturer"))
                PluginManufacturer = init["PluginManufacturer"] as string;
            if (init.ContainsKey("PluginGroups"))
                PluginGroups = init["PluginGroups"] as string[];
        }

        /// <summary>
        /// The parameter order differs from the property order: the version comes first and the id
        /// fourth. For example, ("1.0", "Name", "Maker", "id") sets PluginVersion to "1.0" and
        /// PluginId to "id". When no groups are given, PluginGroups is an empty array.
        /// </summary>
        public ACMSPluginInfoAttribute(string strVerPlugin, string strPluginName, string strManufacturerName, string strPluginId, params string[] groups) : base(typeof(IACMSPluginContainer))
        {
            PluginId = strPluginId;
            PluginVersion = strVerPlugin;
            PluginName = strPluginName;
            PluginManufacturer = strManufacturerName;
            PluginGroups = groups;
        }

        #region IACMSPluginInfo implementation

        /// <summary>
        /// Returns the unique GUID that identifies this ACMS
        /// </summary>
        public string PluginId { get; private set; }

        /// <summary>
        /// Returns the Version of this ACMS that this code was compiled against.
        /// </summary>
        public string PluginVersion { get; private set; }

        /// <summary>
        /// Returns the human readable name of this ACMS
        /// </summary>
        public string PluginName { get; private set; }

        /// <summary>
        /// Returns the manufacturer name of this ACMS
        /// </summary>
        public string PluginManufacturer { get; private set; }

        /// <summary>
        /// Returns an array of the Plugin Groups supported by this ACMS
        /// </summary>
        public string[] PluginGroups { get; private set; }
        #endregion
    }
    #endregion
}
