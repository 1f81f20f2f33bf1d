// Stand-in for an access-control plugin of the ACM Server (not part of this product): the export that the module's
// plugin scan finds, holding the demo plugin definition and its one plugin.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;

namespace Demo.AcmServerPlugin
{
    /// <summary>
    /// The demo plugin assembly's export: its definition and its plugin
    /// </summary>
    [ACMSPluginInfo("1.0.0.0", "Demo", "Calbevia", PluginDefinitionId)]
    public class DemoPluginContainer : IACMSPluginContainer
    {
        public const string PluginDefinitionId = "2b1751f4-5797-4930-9dd6-6ad88210bca6";

        private static ILog Logger { get; } = LogManager.GetLogger(typeof(DemoPluginContainer));

        public DemoPluginContainer()
        {
            var plugin = new DemoPlugin(PluginDefinition.Id);
            PluginsById = new Dictionary<Guid, ACMSPlugin> { [plugin.Id] = plugin };
        }

        public ACMSPluginDefinition PluginDefinition { get; } = new ACMSPluginDefinition { Id = Guid.Parse(PluginDefinitionId), Name = "Demo", Manufacturer = "Calbevia", Version = "1.0.0.0" };

        public IDictionary<Guid, ACMSPlugin> PluginsById { get; }

        public void Initialize(string[] baseAddresses)
        {
            Logger.Info("Demo plugin started, the ACM Server serves at {0}", string.Join(", ", baseAddresses));
        }

        /// <summary>
        /// Closes the systems and ends their state caches
        /// </summary>
        public void Shutdown()
        {
            Parallel.ForEach(PluginsById.Values.SelectMany(p => p.SystemsById.Values).OfType<DemoSystem>(), system => system.Dispose());
            Logger.Info("Demo plugin shut down");
        }
    }
}
