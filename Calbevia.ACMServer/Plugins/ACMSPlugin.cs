using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// The metadata of an ACMS plugin export
    /// </summary>
    public interface IACMSPluginInfo
    {
        string PluginId { get; }
        string PluginVersion { get; }
        string PluginName { get; }
        string PluginManufacturer { get; }
        string[] PluginGroups { get; }
    }

    /// <summary>
    /// What an ACMS plugin assembly exports: its definition and its plugins
    /// </summary>
    public interface IACMSPluginContainer
    {
        ACMSPluginDefinition PluginDefinition { get; }

        IDictionary<Guid, ACMSPlugin> PluginsById { get; }

        /// <summary>
        /// Called once the ACM Server serves at its addresses
        /// </summary>
        void Initialize(string[] baseAddresses);

        void Shutdown();
    }

    public class ACMSPluginDefinition
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Called when the ACM Server stops
        /// </summary>
        public virtual void Close()
        {
        }
    }

    /// <summary>
    /// An access control plugin and the systems created with it
    /// </summary>
    public abstract class ACMSPlugin
    {
        public Guid Id { get; set; }
        public Guid PluginDefId { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string BuildId { get; set; }
        public List<ACMSIcon> Icons { get; set; } = new List<ACMSIcon>();
        public List<ACMSPropertyDefinition> PropertyDefinitions { get; set; } = new List<ACMSPropertyDefinition>();

        /// <summary>
        /// Systems are left out of the plugin's JSON. The concurrent dictionary lets systems be
        /// added while other threads read it.
        /// </summary>
        [JsonIgnore]
        public IDictionary<Guid, ACMSSystem> SystemsById { get; } = new ConcurrentDictionary<Guid, ACMSSystem>();

        public abstract ACMSPropertyValidationResult ValidateProperties(IEnumerable<ACMSProperty> properties);

        public abstract void Init();

        public abstract void Close();

        /// <summary>
        /// Creates a system, adds it to SystemsById and returns its id
        /// </summary>
        public abstract Guid CreateSystem(Guid systemId);
    }

    /// <summary>
    /// A system of a plugin: one access control server
    /// </summary>
    public abstract class ACMSSystem
    {
        protected ACMSSystem(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }

        /// <summary>
        /// The setter is private, so the list is replaced only through SetProperties.
        /// </summary>
        public List<ACMSProperty> Properties { get; private set; } = new List<ACMSProperty>();

        [JsonIgnore]
        public abstract ACMSConfigurationManager ConfigurationManager { get; }

        [JsonIgnore]
        public abstract ACMSCommandManager CommandManager { get; }

        [JsonIgnore]
        public abstract ACMSCredentialHolderManager CredentialHolderManager { get; }

        [JsonIgnore]
        public abstract ACMSStateManager StateManager { get; }

        public abstract bool PersonalizedLoginSupported { get; }

        public virtual void SetProperties(IEnumerable<ACMSProperty> properties)
        {
            // The properties are copied into a new list. Null becomes an empty list, so Properties
            // is never null after this call.
            Properties = properties?.ToList() ?? new List<ACMSProperty>();
        }

        public abstract void Init(ACMSConfiguration configuration);

        public abstract void Close(bool closing);

        public abstract bool ValidateUserCredentials(string username, string password);

        public abstract void AlarmChanged(ACMSAlarmChangedEventArgs args);

        public abstract void OnConfigurationUpdate();

        public abstract void Connect();

        public abstract void Disconnect();
    }

    /// <summary>
    /// Fetches and applies a system's configuration. The fetches run here, each in a FetchConfigContext, so that a plugin
    /// only reports progress and the result to the context.
    /// </summary>
    public abstract class ACMSConfigurationManager
    {
        /// <summary>
        /// Guards _fetchContext and _personalizedFetchContexts. The Dictionary is not thread-safe,
        /// so every access to it is taken under this lock.
        /// </summary>
        private readonly object _fetchLock = new object();
        private FetchConfigContext _fetchContext;
        private readonly Dictionary<string, FetchConfigContext> _personalizedFetchContexts = new Dictionary<string, FetchConfigContext>();
        /// <summary>
        /// The enabled flags are written and read without _fetchLock, so they use concurrent
        /// dictionaries.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _instancesEnabled = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> _eventTypesEnabled = new ConcurrentDictionary<string, bool>();

        protected ACMSConfigurationManager(ACMSSystem system)
        {
            System = system;
        }

        protected ACMSSystem System { get; }

        /// <summary>
        /// Fetches the configuration: reports progress with context.OnProgress and the result with context.OnConfigReady
        /// </summary>
        protected abstract void FetchConfiguration(FetchConfigContext context);

        /// <summary>
        /// Fetches the configuration that the context's user may see
        /// </summary>
        protected abstract void FetchPersonalizedConfiguration(FetchConfigContext context);

        public abstract void ApplyConfiguration(ACMSConfiguration configuration);

        /// <summary>
        /// Starts a fetch, cancelling the one running
        /// </summary>
        public void StartFetchConfiguration(DateTime requestStart)
        {
            var context = new FetchConfigContext(System, false, null, null, null, requestStart);
            lock (_fetchLock)
            {
                // The previous fetch is cancelled but not awaited. It stops only as far as its
                // code observes the cancellation token.
                _fetchContext?.CancellationTokenSource.Cancel();
                _fetchContext = context;
                // The task starts inside the lock, so FetchTask is assigned before another call
                // can replace _fetchContext.
                context.FetchTask = Task.Run(() => RunFetch(context, FetchConfiguration));
            }
        }

        /// <summary>
        /// Starts a fetch for a user, cancelling the one running for that user
        /// </summary>
        public bool StartFetchPersonalizedConfiguration(string username, string password, string configVersion, DateTime requestStart)
        {
            var context = new FetchConfigContext(System, true, username, password, configVersion, requestStart);
            lock (_fetchLock)
            {
                // Monitor locks are reentrant, so calling into a method that takes _fetchLock
                // again does not deadlock.
                CancelFetchPersonalizedConfiguration(username);
                // A null username is keyed as the empty string. A fetch for a null user and one
                // for an empty user share one slot and cancel each other.
                _personalizedFetchContexts[username ?? string.Empty] = context;
                context.FetchTask = Task.Run(() => RunFetch(context, FetchPersonalizedConfiguration));
            }
            return true;
        }

        public void CancelFetchConfiguration()
        {
            lock (_fetchLock)
            {
                // Unlike the personalized cancel, this leaves the context in _fetchContext.
                // Cancelling it again on the next start has no further effect.
                _fetchContext?.CancellationTokenSource.Cancel();
            }
        }

        public void CancelFetchPersonalizedConfiguration(string username)
        {
            lock (_fetchLock)
            {
                if (_personalizedFetchContexts.TryGetValue(username ?? string.Empty, out var context))
                {
                    context.CancellationTokenSource.Cancel();
                    _personalizedFetchContexts.Remove(username ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool. No exception escapes into FetchTask: cancellation ends
        /// silently, and any other failure is passed to context.OnError.
        /// </summary>
        private static void RunFetch(FetchConfigContext context, Action<FetchConfigContext> fetch)
        {
            try
            {
                fetch(context);
            }
            catch (OperationCanceledException)
            {
                // a cancelled fetch ends with no result
            }
            catch (Exception ex)
            {
                // Only the message reaches OnError. The exception type, stack trace and inner
                // exceptions are not passed on.
                context.OnError(ex.Message);
            }
        }

        public virtual void OperationableInstanceEnabledStateChanged(IEnumerable<Tuple<string, bool>> instancesEnabled)
        {
            // A null list changes nothing.
            foreach (var item in instancesEnabled ?? Enumerable.Empty<Tuple<string, bool>>())
            {
                // When the same id appears more than once, the later entry wins. A null id throws
                // ArgumentNullException from the dictionary.
                _instancesEnabled[item.Item1] = item.Item2;
            }
        }

        public virtual void EventTypeEnabledStateChanged(IEnumerable<Tuple<string, bool>> eventTypesEnabled)
        {
            foreach (var item in eventTypesEnabled ?? Enumerable.Empty<Tuple<string, bool>>())
            {
                _eventTypesEnabled[item.Item1] = item.Item2;
            }
        }

        /// <summary>
        /// False when the instance was disabled
        /// </summary>
        public bool IsOperationableInstanceEnabled(string instanceId)
        {
            // An id never reported counts as enabled; only an explicit false disables it. A null
            // id throws ArgumentNullException.
            return !_instancesEnabled.TryGetValue(instanceId, out var enabled) || enabled;
        }

        /// <summary>
        /// False when the event type was disabled
        /// </summary>
        public bool IsEventTypeEnabled(string eventTypeId)
        {
            // Same rule as for instances: an event type is enabled unless it was explicitly
            // reported as false.
            return !_eventTypesEnabled.TryGetValue(eventTypeId, out var enabled) || enabled;
        }
    }

    public abstract class ACMSCommandManager
    {
        public abstract ACMSCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId);

        public abstract ACMSCommandResult ExecutePersonalizedCommand(string operationableInstanceId, string commandTypeId, string username, string password);
    }

    public abstract class ACMSCredentialHolderManager
    {
        public abstract void CreateCredentialHolder(string id, string name);

        public abstract ACMSCredentialHolder GetCredentialHolder(string id);

        public abstract ACMSCredentialHolderSearchResults SearchCredentialHolders(ACMSSearchCredentialHoldersFilter filter);
    }

    public abstract class ACMSStateManager
    {
        public abstract ACMSState GetServerConnectionState();

        public abstract Task<IEnumerable<ACMSState>> GetStatesAsync(IEnumerable<string> operationableInstanceIds);
    }
}
