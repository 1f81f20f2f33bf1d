// Stand-in for an access-control server driven by an ACM Server plugin (not part of this product): the fetch,
// command, credential holder and state managers of a demo system.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer;
using Calbevia.ACMServer.Exceptions;
using Calbevia.ACMServer.Plugins;
using VideoOS.ACMServer.Plugin.States;

namespace Demo.AcmServerPlugin
{
    /// <summary>
    /// Reads the doors from the demo server, one round trip per door, and applies the configuration that it is given
    /// </summary>
    internal class DemoConfigurationManager : ACMSConfigurationManager
    {
        /// <summary>
        /// The time the demo server takes to answer for one door
        /// </summary>
        internal static readonly TimeSpan RoundTrip = TimeSpan.FromMilliseconds(200);

        private readonly DemoSystem _system;

        public DemoConfigurationManager(DemoSystem system) : base(system)
        {
            _system = system;
        }

        protected override void FetchConfiguration(FetchConfigContext context)
        {
            var doors = _system.Doors;
            for (int i = 0; i < doors.Count; i++)
            {
                context.CancellationTokenSource.Token.WaitHandle.WaitOne(RoundTrip);
                context.CancellationTokenSource.Token.ThrowIfCancellationRequested();
                context.OnProgress((i + 1) / (double)doors.Count, "Read door " + doors[i]);
            }
            context.OnConfigReady(_system.BuildConfiguration(doors));
        }

        protected override void FetchPersonalizedConfiguration(FetchConfigContext context)
        {
            if (!_system.ValidateUserCredentials(context.Username, context.Password))
            {
                context.OnError("Invalid user name or password.");
                return;
            }
            FetchConfiguration(context);
        }

        public override void ApplyConfiguration(ACMSConfiguration configuration)
        {
            _system.FastAccess.SetConfiguration(configuration);
        }
    }

    /// <summary>
    /// Locks and unlocks the doors
    /// </summary>
    internal class DemoCommandManager : ACMSCommandManager
    {
        private readonly DemoSystem _system;

        public DemoCommandManager(DemoSystem system)
        {
            _system = system;
        }

        public override ACMSCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId)
        {
            var unit = _system.FastAccess.GetUnit(operationableInstanceId);
            if (unit == null)
            {
                return new ACMSCommandResult { Success = false, ErrorMessage = $"There is no unit with id '{operationableInstanceId}'." };
            }
            if (_system.FastAccess.GetUnitType(unit.InstanceTypeId)?.CommandTypeIds.Contains(commandTypeId) != true)
            {
                return new ACMSCommandResult { Success = false, ErrorMessage = $"The unit '{unit.Name}' has no command '{commandTypeId}'." };
            }

            bool locking = commandTypeId == DemoSystem.Lock;
            var changes = new StatePartialChanges
            {
                UnitId = unit.Id,
                UnitTypeId = unit.InstanceTypeId,
                StateTypeIdsToAdd = new[] { locking ? DemoSystem.Locked : DemoSystem.Unlocked },
                StateTypeIdsToRemove = new[] { locking ? DemoSystem.Unlocked : DemoSystem.Locked },
            };
            _system.ApplyStateChanges(changes, locking ? DemoSystem.DoorLocked : DemoSystem.DoorUnlocked, $"Door {unit.Name} {(locking ? "locked" : "unlocked")}");
            return new ACMSCommandResult { Success = true };
        }

        public override ACMSCommandResult ExecutePersonalizedCommand(string operationableInstanceId, string commandTypeId, string username, string password)
        {
            if (!_system.ValidateUserCredentials(username, password))
            {
                return new ACMSCommandResult { Success = false, ErrorMessage = "Invalid user name or password." };
            }
            return ExecuteCommand(operationableInstanceId, commandTypeId);
        }
    }

    /// <summary>
    /// The credential holders of the demo server, in memory
    /// </summary>
    internal class DemoCredentialHolderManager : ACMSCredentialHolderManager
    {
        private readonly DemoSystem _system;
        private readonly ConcurrentDictionary<string, ACMSCredentialHolder> _credentialHolders = new ConcurrentDictionary<string, ACMSCredentialHolder>();

        public DemoCredentialHolderManager(DemoSystem system)
        {
            _system = system;
        }

        public override void CreateCredentialHolder(string id, string name)
        {
            var credentialHolder = new ACMSCredentialHolder { Id = id, Name = name };
            _credentialHolders[id] = credentialHolder;
            _system.FireCredentialHoldersChanged(new[] { credentialHolder });
        }

        public override ACMSCredentialHolder GetCredentialHolder(string id)
        {
            if (_credentialHolders.TryGetValue(id, out var credentialHolder))
            {
                return credentialHolder;
            }
            throw new ACMSEntityNotFoundException($"There is no credential holder with id:{id}");
        }

        /// <summary>
        /// The credential holders whose name contains the filter's name, by name, at most MaxResults of them
        /// </summary>
        public override ACMSCredentialHolderSearchResults SearchCredentialHolders(ACMSSearchCredentialHoldersFilter filter)
        {
            var found = _credentialHolders.Values.Where(c => string.IsNullOrEmpty(filter.Name) || (c.Name ?? string.Empty).IndexOf(filter.Name, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(c => c.Name).ToList();
            return new ACMSCredentialHolderSearchResults { CredentialHolders = found.Take(filter.MaxResults).ToList(), MoreAvailable = found.Count > filter.MaxResults };
        }
    }

    /// <summary>
    /// The server connection state and the unit states kept by the StateCache
    /// </summary>
    internal class DemoStateManager : ACMSStateManager
    {
        private readonly DemoSystem _system;

        public DemoStateManager(DemoSystem system)
        {
            _system = system;
        }

        public override ACMSState GetServerConnectionState()
        {
            return _system.ConnectionState;
        }

        public override async Task<IEnumerable<ACMSState>> GetStatesAsync(IEnumerable<string> operationableInstanceIds)
        {
            var states = new List<ACMSState>();
            foreach (var id in operationableInstanceIds ?? Enumerable.Empty<string>())
            {
                states.Add(id == _system.ServerId ? _system.ConnectionState : new ACMSState { OperationableInstanceId = id, StateTypeIds = (await _system.StateCache.GetStateIdsAsync(id)).ToList() });
            }
            return states;
        }
    }
}
