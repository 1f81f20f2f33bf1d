// Stand-in for an access-control plugin of the ACM Server (not part of this product): the plugin whose systems are
// demo access-control servers, described by the properties Doors, UserName and Password.
using System;
using System.Collections.Generic;
using System.IO;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;

namespace Demo.AcmServerPlugin
{
    /// <summary>
    /// The demo plugin: validates the system properties and creates the systems
    /// </summary>
    public class DemoPlugin : ACMSPlugin
    {
        public const string DoorsProperty = "Doors";
        public const string UserNameProperty = "UserName";
        public const string PasswordProperty = "Password";

        private static ILog Logger { get; } = LogManager.GetLogger(typeof(DemoPlugin));

        public DemoPlugin(Guid pluginDefId)
        {
            Id = Guid.Parse("f8614c77-e537-4222-9a5a-55c2c99ef3c8");
            PluginDefId = pluginDefId;
            Name = "Demo";
            Version = "1.0.0.0";
            BuildId = "1";
            PropertyDefinitions.Add(new ACMSPropertyDefinition { Key = DoorsProperty, DisplayName = "Doors", ToolTip = "The door names, separated by commas", ValueType = "String", Importance = 1, RequireReconnect = true });
            PropertyDefinitions.Add(new ACMSPropertyDefinition { Key = UserNameProperty, DisplayName = "User name", ToolTip = "The user name of the access control server", ValueType = "String", Importance = 2, RequireReconnect = true });
            PropertyDefinitions.Add(new ACMSPropertyDefinition { Key = PasswordProperty, DisplayName = "Password", ToolTip = "The password of the access control server", ValueType = "Password", Importance = 2, RequireReconnect = true });
        }

        /// <summary>
        /// The folder of the plugin, where the systems keep their unit states
        /// </summary>
        internal static string PluginFolder => Path.GetDirectoryName(typeof(DemoPlugin).Assembly.Location);

        public override ACMSPropertyValidationResult ValidateProperties(IEnumerable<ACMSProperty> properties)
        {
            var result = new ACMSPropertyValidationResult();
            if (string.IsNullOrWhiteSpace(properties.GetPropertyValue<string>(DoorsProperty)))
            {
                result.Errors[DoorsProperty] = "Give at least one door name.";
            }
            return result;
        }

        public override void Init()
        {
            Logger.Info("Demo plugin initialized");
        }

        public override void Close()
        {
            foreach (var system in SystemsById.Values)
            {
                system.Close(true);
            }
        }

        public override Guid CreateSystem(Guid systemId)
        {
            if (!SystemsById.ContainsKey(systemId))
            {
                SystemsById[systemId] = new DemoSystem(systemId, PluginFolder);
                Logger.Info("Demo system {0} created", systemId);
            }
            return systemId;
        }
    }
}
