// Stand-in for an access-control server driven by an ACM Server plugin (not part of this product): a system whose
// doors come from its Doors property, simulated in memory, with its unit states kept by the plugin library's StateCache.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;
using VideoOS.ACMServer.Plugin.Configuration;
using VideoOS.ACMServer.Plugin.States;

namespace Demo.AcmServerPlugin
{
    /// <summary>
    /// One demo access control server: a door with an access point under it per name of the Doors property,
    /// and the login of UserName and Password
    /// </summary>
    public class DemoSystem : ACMSSystem, IDisposable
    {
        #region Type ids
        internal const string ServerTypeId = "DemoServer";
        internal const string DoorTypeId = "DemoDoor";
        internal const string AccessPointTypeId = "DemoAccessPoint";
        internal const string Locked = "Locked";
        internal const string Unlocked = "Unlocked";
        internal const string Connected = "Connected";
        internal const string Disconnected = "Disconnected";
        internal const string Lock = "Lock";
        internal const string Unlock = "Unlock";
        internal const string AccessGranted = "AccessGranted";
        internal const string AccessDenied = "AccessDenied";
        internal const string DoorLocked = "DoorLocked";
        internal const string DoorUnlocked = "DoorUnlocked";
        #endregion

        private static ILog Logger { get; } = LogManager.GetLogger(typeof(DemoSystem));

        private readonly DemoConfigurationManager _configurationManager;
        private readonly DemoCommandManager _commandManager;
        private readonly DemoCredentialHolderManager _credentialHolderManager;
        private readonly DemoStateManager _stateManager;
        private bool _connected;

        public DemoSystem(Guid id, string pluginFolder) : base(id)
        {
            StateCache = new StateCache(Logger);
            StateCache.InitializeAsync(Path.Combine(pluginFolder, id + ".db")).Wait();
            _configurationManager = new DemoConfigurationManager(this);
            _commandManager = new DemoCommandManager(this);
            _credentialHolderManager = new DemoCredentialHolderManager(this);
            _stateManager = new DemoStateManager(this);
        }

        public override ACMSConfigurationManager ConfigurationManager => _configurationManager;

        public override ACMSCommandManager CommandManager => _commandManager;

        public override ACMSCredentialHolderManager CredentialHolderManager => _credentialHolderManager;

        public override ACMSStateManager StateManager => _stateManager;

        public override bool PersonalizedLoginSupported => true;

        /// <summary>
        /// The units of the configuration given with Init or ApplyConfiguration
        /// </summary>
        internal ConfigurationFastAccess FastAccess { get; } = new ConfigurationFastAccess();

        internal StateCache StateCache { get; }

        internal string ServerId => Id.ToString();

        internal ACMSState ConnectionState => new ACMSState { OperationableInstanceId = ServerId, StateTypeIds = { _connected ? Connected : Disconnected } };

        /// <summary>
        /// The door names of the Doors property
        /// </summary>
        internal List<string> Doors => (Properties.GetPropertyValue<string>(DemoPlugin.DoorsProperty) ?? string.Empty).Split(',').Select(d => d.Trim()).Where(d => d.Length > 0).ToList();

        public override void Init(ACMSConfiguration configuration)
        {
            FastAccess.SetConfiguration(configuration);
        }

        public override void Close(bool closing)
        {
            Disconnect();
        }

        public override bool ValidateUserCredentials(string username, string password)
        {
            return !string.IsNullOrEmpty(username)
                && username == Properties.GetPropertyValue<string>(DemoPlugin.UserNameProperty)
                && password == Properties.GetPropertyValue<string>(DemoPlugin.PasswordProperty);
        }

        public override void AlarmChanged(ACMSAlarmChangedEventArgs args)
        {
            this.FireAlarmChanged(args.Alarm);
        }

        public override void OnConfigurationUpdate()
        {
            Logger.Info("Demo system {0}: the configuration was updated", Id);
        }

        public override void Connect()
        {
            _connected = true;
            this.FireStatesChanged(ConnectionState);
        }

        public override void Disconnect()
        {
            _connected = false;
            this.FireStatesChanged(ConnectionState);
        }

        /// <summary>
        /// Changes a unit's states as a command did: fires the new states and the event, unless the unit or the event type is disabled
        /// </summary>
        internal void ApplyStateChanges(StatePartialChanges changes, string eventTypeId, string message)
        {
            var stateIds = new List<string>();
            Logger.Debug(changes.ToPrint());
            var changed = StateCache.PartialUpdateStateIds(changes.UnitId, changes.StateTypeIdsToAdd, changes.StateTypeIdsToRemove, DateTime.UtcNow, stateIds);
            if (!ConfigurationManager.IsOperationableInstanceEnabled(changes.UnitId))
            {
                return;
            }
            if (changed)
            {
                this.FireStatesChanged(new ACMSState { OperationableInstanceId = changes.UnitId, StateTypeIds = stateIds });
            }
            if (ConfigurationManager.IsEventTypeEnabled(eventTypeId))
            {
                this.FireEventsOccured(new ACMSEvent { Id = Guid.NewGuid().ToString(), EventTypeId = eventTypeId, OperationableInstanceId = changes.UnitId, Timestamp = DateTime.UtcNow, Message = message });
            }
        }

        /// <summary>
        /// The configuration of the doors, each with one access point
        /// </summary>
        internal ACMSConfiguration BuildConfiguration(IEnumerable<string> doors)
        {
            var configuration = new ACMSConfiguration
            {
                ServerType = new ACMSServerType { Id = ServerTypeId, Name = "Demo server", StateTypeIds = { Connected, Disconnected } },
                Server = new ACMSServer { Id = ServerId, Name = "Demo server", InstanceTypeId = ServerTypeId },
                StateTypes =
                {
                    new ACMSStateType { Id = Locked, Name = "Locked" },
                    new ACMSStateType { Id = Unlocked, Name = "Unlocked" },
                    new ACMSStateType { Id = Connected, Name = "Connected" },
                    new ACMSStateType { Id = Disconnected, Name = "Disconnected" },
                },
                CommandTypes = { new ACMSCommandType { Id = Lock, Name = "Lock" }, new ACMSCommandType { Id = Unlock, Name = "Unlock" } },
                EventTypes =
                {
                    new ACMSEventType { Id = AccessGranted, Name = "Access granted" },
                    new ACMSEventType { Id = AccessDenied, Name = "Access denied" },
                    new ACMSEventType { Id = DoorLocked, Name = "Door locked" },
                    new ACMSEventType { Id = DoorUnlocked, Name = "Door unlocked" },
                },
                UnitTypes =
                {
                    new ACMSUnitType { Id = DoorTypeId, Name = "Door", Categories = { ACMSBuiltInUnitTypeCategories.Door }, CommandTypeIds = { Lock, Unlock }, EventTypeIds = { DoorLocked, DoorUnlocked }, StateTypeIds = { Locked, Unlocked } },
                    new ACMSUnitType { Id = AccessPointTypeId, Name = "Access point", Categories = { ACMSBuiltInUnitTypeCategories.AccessPoint }, EventTypeIds = { AccessGranted, AccessDenied } },
                },
            };
            foreach (var door in doors)
            {
                configuration.Units.Add(new ACMSUnit { Id = "Door." + door, Name = door, InstanceTypeId = DoorTypeId });
                configuration.Units.Add(new ACMSUnit { Id = "AccessPoint." + door, Name = door + " access point", InstanceTypeId = AccessPointTypeId, ParentUnitId = "Door." + door });
            }
            return configuration;
        }

        /// <summary>
        /// Closes the system and ends its state cache, which writes the last states to SQLite
        /// </summary>
        public void Dispose()
        {
            Close(true);
            StateCache.Dispose();
        }
    }
}
