/*
 * Runs the server module as a hosted Windows service. On start it discovers the plugin assemblies,
 * starts an OWIN Web API host on addresses built from the base addresses, logs the plugins found
 * and initializes each one; on stop it closes and shuts down each plugin and then disposes the
 * host. PluginManager is static and is only set in OnStart, so OnStop needs OnStart to have run
 * first. The manager caches its plugin exports, so OnStop acts on the same plugin objects that
 * OnStart initialized.
 */
using System;
using System.Collections.Generic;
using System.Composition;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Dispatcher;

using Microsoft.Owin.Hosting;
using Owin;

using Calbevia.DotNet.Logging;
using Calbevia.DotNet.Composition;
using Calbevia.DotNet.WindowsServiceHost;

using Calbevia.ACMServer.Settings;
using Calbevia.ACMServer.Plugins;

namespace Calbevia.ACMServer
{
    [WindowsServiceHostInfo("1.0.0.0", "VideoOS.ACMServer", "Calbevia ACM Server", WindowsServiceHostServiceStartMode.Automatic, "ACMServer", new string[] { "ACMServer" })]
    /// <summary>
    /// ACM Server module implementation
    /// </summary>
    public class VideoOSACMServer : WindowsServiceHostStartableBase
    {
        #region Class data and properties
        private static ILog Logger = LogManager.GetLogger(typeof(VideoOSACMServer));
        // Read once from this class's own WindowsServiceHostInfo attribute; OnStart uses its
        // ServiceVersion for the banner and its ServiceRelativeUri to compose addresses.
        protected static WindowsServiceHostInfoAttribute ServiceInfo { get; private set; } = typeof(VideoOSACMServer).GetCustomAttributes(typeof(WindowsServiceHostInfoAttribute), false).Cast<WindowsServiceHostInfoAttribute>().FirstOrDefault();
        internal IDisposable Host { get; set; } = null;
        
        /// <summary>
        /// The manager for discovered ACMS plugins
        /// </summary>
        internal static ACMPluginsManager PluginManager { get; set; } = null;

        private const string EmbeddedKeyResourcesPrefix = "Calbevia.Host.Keys.";
        private static void DiscoverACMPlugins(IEnumerable<Tuple<string, bool>> astrLookIntoTheseFoldersForPlugins, IEnumerable<string> astrLookIntoTheseFoldersForAssemblyDependencies, string strEmbeddedKeyResourcesPrefix = EmbeddedKeyResourcesPrefix)
        {
            // A new manager is built on each call because a manager throws
            // ACMPluginFactoriesAlreadyDiscoveredException if asked to discover a second time.
            PluginManager = new ACMPluginsManager().DiscoverACMPluginFactories(astrLookIntoTheseFoldersForPlugins, astrLookIntoTheseFoldersForAssemblyDependencies, EmbeddedKeyResourcesPrefix);
        }
        #endregion

        #region Service base start and stop
        /// <summary>
        /// Called by the service host on start
        /// </summary>
        /// <param name="baseAddr"></param>
        public override void OnStart(params string[] baseAddr)
        {
            // A null or empty argument list falls back to the host's configured base addresses.
            var baseAddresses = baseAddr == null || baseAddr.Length == 0 ? ServiceHost.BaseAddresses : baseAddr.AsEnumerable();

            // Only the plugins folder is scanned, with its flag set to true; the executing
            // assembly, host and app folders are only probed to resolve dependencies. Reading
            // these paths creates the folders when they are missing.
            DiscoverACMPlugins(new[] { Tuple.Create(VideoOSACMServerSettings.PluginsLocalPath, true) }, new string[] { VideoOSACMServerSettings.ExecutingAssemblyPath, VideoOSACMServerSettings.HostLocalPath, VideoOSACMServerSettings.AppLocalPath }, EmbeddedKeyResourcesPrefix);
            Logger.Info(new string('=', 79));
            Logger.Info("VideoOS ACM Server Module v{0} (c) 2013-{1}", Version.Parse(ServiceInfo.ServiceVersion).ToString(2), DateTime.Now.Year);
            Logger.Info(new string('-', 79));
            Console.WriteLine();
            Console.WriteLine(new string('=', 79));
            Console.WriteLine("VideoOS ACM Server Module v{0} (c) 2013-{1}", Version.Parse(ServiceInfo.ServiceVersion).ToString(2), DateTime.Now.Year);
            Console.WriteLine(new string('-', 79));

            // Combines each common base address with the service's relative URI; the same
            // addresses are logged and passed to each plugin's Initialize.
            string[] odataBaseAddresses = WindowsServiceHostServiceHelpers.ComposeODataServiceAddressesFromCommonBaseAddresses(baseAddresses, ServiceInfo.ServiceRelativeUri);

            var startOptions = new StartOptions();
            foreach (string addr in WindowsServiceHostHelpers.GetServicesBaseAddresses(odataBaseAddresses, true))
            {
                startOptions.Urls.Add(addr);
            }
            // The returned host is kept so OnStop can dispose it.
            Host = WebApp.Start<OwinWebApiStartup>(startOptions);

            foreach (string addr in odataBaseAddresses)
            {
                string msg = string.Format("Server module address        : {0}", addr);
                Console.WriteLine(msg);
                Logger.Info(msg);
            }

            // Only the factories' metadata is read here, so no plugin instance exists until the
            // loop below enumerates ACMPlugins.
            IEnumerable<ExportFactory<IACMSPluginContainer, ACMSPluginInfoAttribute>> acmPluginsFactories = PluginManager.ACMPluginFactories;
            Console.WriteLine(new string('-', 79));
            Logger.Info(new string('-', 79));
            Console.WriteLine("Found {0} ACM Server Plugins:", acmPluginsFactories.Count());
            Logger.Info("Found {0} ACM Server Plugins:", acmPluginsFactories.Count());
            foreach (var plugin in acmPluginsFactories)
            {
                Console.WriteLine("- {0} - {1}", plugin.Metadata.PluginName, plugin.Metadata.PluginId);
                Logger.Info("- {0} - {1}", plugin.Metadata.PluginName, plugin.Metadata.PluginId);
            }

            // Each export is created lazily on first access; a failing Initialize is logged and
            // the remaining plugins still start.
            foreach (Export<IACMSPluginContainer> acmPlugin in PluginManager.ACMPlugins)
            {
                try
                {
                    acmPlugin.Value.Initialize(odataBaseAddresses);
                }
                catch (System.Exception e)
                {
                    Logger.Error("Failed to initialize ACMSPluginContainer", e);
                }
            }
        }
        public override void OnStop()
        {
            // Each step has its own try block, so a failing Close does not skip Shutdown and one
            // plugin's failure does not stop the others.
            foreach (Export<IACMSPluginContainer> acmPlugin in PluginManager.ACMPlugins)
            {
                try
                {
                    acmPlugin.Value.PluginDefinition.Close();
                }
                catch (System.Exception e)
                {
                    Logger.Error("Failed to close ACMSPluginDefinition", e);
                }

                try
                {
                    acmPlugin.Value.Shutdown();
                }
                catch (System.Exception e)
                {
                    Logger.Error("Failed to shutdown ACMSPluginContainer", e);
                }

            }
            if (Host != null)
            {
                Host.Dispose();
            }
            Logger.Info("Calbevia ACM Server has stopped.");
            Console.WriteLine("Calbevia ACM Server has stopped.");
        }

        #endregion
    }
}
