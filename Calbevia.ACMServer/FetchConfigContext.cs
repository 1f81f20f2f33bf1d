using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;
using System.Diagnostics.CodeAnalysis;

namespace Calbevia.ACMServer
{
    /// <summary>
    /// Contains information that will be needed in several places of the implementation level
    /// </summary>
    public class FetchConfigContext
    {
        private ACMSSystem _system;

        /// <summary>
        /// Private logger for the object.
        /// </summary>
        private ILog Logger { get; set; }

        /// <summary>
        /// The task running the fetch configuration operation
        /// </summary>
        public Task FetchTask { get; set; }

        /// <summary>
        /// The username the credential holder used to logon to the server
        /// </summary>
        public string Username { get; private set; }

        /// <summary>
        /// The password the credential holder used to logon to the server
        /// </summary>
        public string Password { get; private set; }

        /// <summary>
        /// The config version to download
        /// </summary>
        public string ConfigVersion { get; private set; }

        /// <summary>
        /// The time the request started being processed.
        /// </summary>
        public DateTime RequestStart { get; private set; }

        /// <summary>
        /// The CancellationTokenSource object that keeps track of the state of the task
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; private set; }

        /// <summary>
        /// This is true if it was a personalized fetch config operation
        /// </summary>
        public bool IsPersonalizedFetch { get; private set; }

        /// <summary>
        /// List of progress messages to the system.
        /// </summary>
        private List<String> _progressLines = new List<string>();

        /// <summary>
        /// Create an instance with the provide data
        /// </summary>
        /// <param name="system"></param>
        /// <param name="isPersonalizedFetch"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="configVersion"></param>
        /// <param name="requestStart"></param>
        /// <param name="logger"></param>
        public FetchConfigContext(ACMSSystem system, bool isPersonalizedFetch, string username, string password, string configVersion, DateTime requestStart, ILog logger = null)
        {
            _system = system;

            // Each context gets its own source. The running fetch is stopped through its token,
            // which OnProgress checks.
            CancellationTokenSource = new CancellationTokenSource();

            IsPersonalizedFetch = isPersonalizedFetch;

            Username = username;
            Password = password;
            ConfigVersion = configVersion;
            RequestStart = requestStart;

            // When no logger is passed, one named after the runtime type is used.
            Logger = logger ?? LogManager.GetLogger(GetType());
        }

        /// <summary>
        /// The task met an error and needed to terminate. This should generate a fetch configuration status changed event.
        /// </summary>
        public void OnError(string errorMessage)
        {
            // Personalized results also carry Username. The two kinds of fetch are reported
            // through different events on the system.
            if (IsPersonalizedFetch)
            {
                Logger.Error("Personalized Fetch Configuration was cancelled: {0}", errorMessage);

                _system.FireFetchPersonalizedConfigurationStatusChanged(
                    new ACMSFetchPersonalizedConfigurationStatusChangedEventArgs(
                        _system.Id,
                        null,
                        errorMessage,
                        Username));
            }
            else
            {
                Logger.Error("Fetch Configuration was cancelled: {0}", errorMessage);

                _system.FireFetchConfigurationStatusChanged(new ACMSFetchConfigurationStatusChangedEventArgs(
                    _system.Id,
                    null,
                    errorMessage));
            }
        }

        /// <summary>
        /// The task made progress. This should generate a fetch configuration status changed event.
        /// </summary>
        /// <remarks>
        /// Progress is a value ranging from 0.0 to 1.0
        /// </remarks>
        /// <param name="progress"></param>
        /// <param name="progressMessage"></param>
        public void OnProgress(double progress, string progressMessage)
        {
            // Comparing with true makes a null source count as not cancelled.
            if (CancellationTokenSource?.Token.IsCancellationRequested == true)
            {
                // If we don't throw here, then we'll raise "updated" system status events after it has been canceled.
                CancellationTokenSource?.Token.ThrowIfCancellationRequested();
            }

            // Only the last 10 messages are kept, oldest dropped first. After the 12th call the
            // event text holds messages 3 to 12, joined by newlines.
            _progressLines.Add(progressMessage);

            while (_progressLines.Count > 10)
            {
                _progressLines.RemoveAt(0);
            }
            string trailingProgressMessage = string.Join(Environment.NewLine, _progressLines);

            if (IsPersonalizedFetch)
            {
                // Progress is a fraction, so 0.5 is logged as 50.00. Personalized fetches log at
                // Trace, the others at Info.
                Logger.Trace("Personalized Fetch Configuration - ({0:F2}%) - {1}", progress * 100.0, progressMessage);

                _system.FireFetchPersonalizedConfigurationStatusChanged(new ACMSFetchPersonalizedConfigurationStatusChangedEventArgs(
                    _system.Id,
                    null,
                    progress,
                    trailingProgressMessage,
                    Username));
            }
            else
            {
                Logger.Info("Fetch Configuration - ({0:F2}%) - {1}", progress * 100.0, progressMessage);

                _system.FireFetchConfigurationStatusChanged(new ACMSFetchConfigurationStatusChangedEventArgs(
                    _system.Id,
                    null,
                    progress,
                    trailingProgressMessage));
            }
        }

        /// <summary>
        /// The configuration is ready. This should generate a fetch configuration status changed event.
        /// </summary>
        /// <remarks>
        /// This method will validate the Configuration and if it fails, it will
        /// generate an OnError event instead.
        /// </remarks>
        /// <param name="config"></param>
        public void OnConfigReady(ACMSConfiguration config)
        {
            // Any exception from validation, not only the intended messages, is reported through
            // OnError instead of a ready event.
            string validationErrorMessage = null;
            try
            {
                // A null config passes validation and is reported as ready with null.
                ValidateConfiguration(config);
            }
            catch (Exception ex)
            {
                validationErrorMessage = ex.Message;
            }

            if (validationErrorMessage != null)
            {
                OnError("Configuration validation failed:" + Environment.NewLine + validationErrorMessage);
            }
            else
            {
                if (IsPersonalizedFetch)
                {
                    Logger.Trace("Personalized Fetch Configuration - Completed successfully.");

                    _system.FireFetchPersonalizedConfigurationStatusChanged(new ACMSFetchPersonalizedConfigurationStatusChangedEventArgs(
                        _system.Id,
                        null,
                        config,
                        Username,
                        ConfigVersion));
                }
                else
                {
                    Logger.Info("Fetch Configuration - Completed successfully.");

                    _system.FireFetchConfigurationStatusChanged(new ACMSFetchConfigurationStatusChangedEventArgs(
                        _system.Id,
                        null,
                        config));
                }
            }
        }

        /// <summary>
        /// Validate if the elements inside of the configuration contain correct values.
        /// </summary>
        /// <exception cref="System.Exception">Throws an exception when the configuration
        /// contains any unexpected values. </exception>
        /// <remarks>
        /// These exceptions are friendly messages that could be displayed to the user.
        /// </remarks>
        /// <param name="config">The configuration being validate.</param>
        [SuppressMessage("Layout", "HAA0401:Possible allocation of reference type enumerator", Justification = "Called during ratrer rare periodic configuration refresh")]
        [SuppressMessage("Core", "HAA0101:Array allocation for params parameter", Justification = "Called during ratrer rare periodic configuration refresh")]
        private static void ValidateConfiguration(ACMSConfiguration config)
        {
            // Validation works in two passes and throws on the first problem found. The first pass
            // collects ids by kind and requires exactly one server type and one server. The second
            // pass checks that every reference resolves and that the unit hierarchy follows the
            // rules.
            if (config == null)
            {
                return;
            }

            // ServerType and Server may be null here; nulls, including null list entries, are
            // removed below so the missing-element checks report them. A null list makes AddRange
            // throw, which is reported as a validation failure.
            var allElements = new List<ACMSElement>
            {
                config.ServerType,
                config.Server
            };
            allElements.AddRange(config.CommandTypes);
            allElements.AddRange(config.StateTypes);
            allElements.AddRange(config.EventTypes);
            allElements.AddRange(config.UnitTypes);
            allElements.AddRange(config.Units);
            allElements.RemoveAll(element => element == null);

            ACMSServerType serverType = null;
            ACMSServer server = null;

            var allIds = new HashSet<string>();

            var allTypeIds = new HashSet<string>();

            var acUnitIdToTypeMapping = new Dictionary<string, ACMSUnitType>();

            var allInstances = new List<ACMSInstance>();

            var acUnitIdToUnitMapping = new Dictionary<string, ACMSUnit>();

            var allOperationableTypes = new List<ACMSOperationableType>();

            var allStateTypeIds = new HashSet<string>();
            var allEventTypeIds = new HashSet<string>();
            var allCommandTypeIds = new HashSet<string>();

            var processedUnits = new HashSet<string>();

            // first pass, collect all known data in dictionaries and lists and run certain validation

            foreach (var element in allElements)
            {
                if (string.IsNullOrEmpty(element.Id))
                {
                    throw new Exception("The ACElement with the name: '" + element.Name + "' does not have na Id.");
                }
                if (string.IsNullOrEmpty(element.Name))
                {
                    throw new Exception("The ACElement with the id: '" + element.Id + "' does not have a Name.");
                }
                // Ids must be unique across all kinds, so a unit and a type cannot share one.
                if (allIds.Contains(element.Id))
                {
                    throw new Exception("More than one ACElement has the id: '" + element.Id + "', " + element.Name);
                }
                allIds.Add(element.Id);

                if (element is ACMSType)
                {
                    var acType = (ACMSType)element;
                    allTypeIds.Add(acType.Id);

                    switch (acType)
                    {
                        case ACMSOperationableType operationableType:
                            allOperationableTypes.Add(operationableType);

                            switch (operationableType)
                            {
                                case ACMSServerType serverTypeInner:
                                    if (serverType != null)
                                    {
                                        throw new Exception("The configuration must contain only one ACServerType element.");
                                    }

                                    serverType = serverTypeInner;
                                    break;

                                case ACMSUnitType acUnitType:
                                    // Add cannot meet a duplicate key here, because ids were
                                    // already checked for uniqueness above.
                                    acUnitIdToTypeMapping.Add(acUnitType.Id, acUnitType);
                                    break;
                            }
                            break;

                        case ACMSCommandType _:
                            allCommandTypeIds.Add(acType.Id);
                            break;

                        case ACMSEventType _:
                            allEventTypeIds.Add(acType.Id);
                            break;

                        case ACMSStateType _:
                            allStateTypeIds.Add(acType.Id);
                            break;
                    }
                }
                else if (element is ACMSInstance)
                {
                    allInstances.Add((ACMSInstance)element);

                    switch (element)
                    {
                        case ACMSServer serverInner:
                            if (server != null)
                            {
                                throw new Exception("The configuration must contain only one ACServer element.");
                            }
                            server = serverInner;
                            break;

                        case ACMSUnit acUnit:
                            acUnitIdToUnitMapping.Add(acUnit.Id, acUnit);
                            break;
                    }
                }
            }

            if (serverType == null)
            {
                throw new Exception("The configuration does not contain an ACServerType element.");
            }
            if (server == null)
            {
                throw new Exception("The configuration does not contain an ACServer element.");
            }

            // The server's InstanceTypeId must equal the Id of the single server type, compared as
            // exact strings.
            if (server.InstanceTypeId != serverType.Id)
            {
                throw new Exception("The InstanceType of the ACServer element must match the Id if the ACServerType element.");
            }

            // Second pass, loop through lists and check against the library providedd by the first pass
            // Certain custom validation could be done in the first or second pass

            foreach (var acInstance in allInstances)
            {
                // Only membership among all type ids is checked, not which kind of type the id
                // belongs to.
                if (!allTypeIds.Contains(acInstance.InstanceTypeId))
                {
                    throw new Exception("The InstanceType '" + acInstance.InstanceTypeId + "' was not found in the configuration.");
                }

                if (acInstance is ACMSUnit)
                {
                    var acUnit = (ACMSUnit)acInstance;

                    // A parent id that is empty or only whitespace means the unit has no parent.
                    if (!string.IsNullOrWhiteSpace(acUnit.ParentUnitId))
                    {
                        if (acUnit.Id == acUnit.ParentUnitId)
                        {
                            throw new Exception("The ACUnit '" + acUnit.Name + "' has the parent property set to itselves.");
                        }

                        if (!acUnitIdToUnitMapping.Keys.Contains(acUnit.ParentUnitId))
                        {
                            throw new Exception("The ACUnit.ParentUnit '" + acUnit.ParentUnitId + "' was not found in the configuration.");
                        }
                    }

                    // Access Points must have a door as their direct parent
                    if (IsAccessPoint(acUnitIdToTypeMapping, acUnit))
                    {
                        // The parent id was found in the unit mapping above, so this lookup cannot
                        // miss.
                        if (string.IsNullOrWhiteSpace(acUnit.ParentUnitId)
                            || !IsDoor(acUnitIdToTypeMapping, acUnitIdToUnitMapping[acUnit.ParentUnitId]))
                        {
                            throw new Exception("The parent of the access point ACUnit '" + acUnit.Name + "' must be a door ACUnit");
                        }
                    }

                    // Loop through the parent hierachy starting at this unit
                    var circularReferenceCheck = new HashSet<string> {
                        acUnit.Id
                    };
                    // Walk up the parents until a root or a unit already proven free of cycles.
                    // For A→B→C, checking A marks B and C, so checking B later stops at once.
                    string parentId = acUnit.ParentUnitId;
                    while (!string.IsNullOrWhiteSpace(parentId)
                        && !processedUnits.Contains(parentId))
                    {
                        // the engine will also log a circular reference, but better to fail here,
                        // then to to have the config club in the engine
                        if (circularReferenceCheck.Contains(parentId))
                        {
                            // The unit named is the one the walk reached twice, which can be an
                            // ancestor rather than this unit.
                            ACMSUnit parentUnit = acUnitIdToUnitMapping[parentId];
                            throw new Exception("The ACUnit '" + parentUnit.Name + "' has a circular reference to itself");
                        }
                        circularReferenceCheck.Add(parentId);

                        parentId = acUnitIdToUnitMapping[parentId].ParentUnitId;
                    }
                    // Every unit on this chain is now known to lead to a root without a cycle.
                    processedUnits.UnionWith(circularReferenceCheck);

                    // Doors cannot have door ancestors
                    if (IsDoor(acUnitIdToTypeMapping, acUnit))
                    {
                        // This walk needs no cycle guard, because the check above already threw on
                        // any cycle reachable from this unit.
                        var directParentId = acUnit.ParentUnitId;
                        while (!string.IsNullOrWhiteSpace(directParentId))
                        {
                            ACMSUnit ancestor = acUnitIdToUnitMapping[directParentId];
                            if (IsDoor(acUnitIdToTypeMapping, ancestor))
                            {
                                throw new Exception("The door ACUnit '" + acUnit.Name + "' can not be a decendant of another door ('" + ancestor.Name + "')");
                            }
                            directParentId = ancestor.ParentUnitId;
                        }
                    }
                }
            }

            // check operable items for their references
            foreach (var acOperationType in allOperationableTypes)
            {
                // A null id list is treated as empty.
                if (acOperationType.CommandTypeIds != null)
                {
                    foreach (var commandTypeId in acOperationType.CommandTypeIds)
                    {
                        if (!allCommandTypeIds.Contains(commandTypeId))
                        {
                            throw new Exception("The CommandType '" + commandTypeId + "' was not found in the configuration.");
                        }
                    }
                }

                if (acOperationType.EventTypeIds != null)
                {
                    foreach (var eventTypeId in acOperationType.EventTypeIds)
                    {
                        if (!allEventTypeIds.Contains(eventTypeId))
                        {
                            throw new Exception("The EventType '" + eventTypeId + "' was not found in the configuration.");
                        }
                    }
                }

                if (acOperationType.StateTypeIds != null)
                {
                    foreach (var stateTypeId in acOperationType.StateTypeIds)
                    {
                        if (!allStateTypeIds.Contains(stateTypeId))
                        {
                            throw new Exception("The StateType '" + stateTypeId + "' was not found in the configuration.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns if the type from the ACUnit is a door type.
        /// </summary>
        /// <param name="acUnit"></param>
        /// <returns></returns>
        private static bool IsDoor(Dictionary<string, ACMSUnitType> acUnitTypeMapping, ACMSUnit acUnit)
        {
            return CheckCategory(acUnitTypeMapping, acUnit, ACMSBuiltInUnitTypeCategories.Door);
        }

        /// <summary>
        /// Returns if the type from the ACUnit is an access point type.
        /// </summary>
        /// <param name="acUnit"></param>
        /// <returns></returns>
        private static bool IsAccessPoint(Dictionary<string, ACMSUnitType> acUnitTypeMapping, ACMSUnit acUnit)
        {
            return CheckCategory(acUnitTypeMapping, acUnit, ACMSBuiltInUnitTypeCategories.AccessPoint);
        }

        /// <summary>
        /// Returns if the type from the ACUnit has the category.
        /// </summary>
        /// <param name="acUnit"></param>
        /// <param name="category"></param>
        /// <returns></returns>
        private static bool CheckCategory(Dictionary<string, ACMSUnitType> acUnitTypeMapping, ACMSUnit acUnit, string category)
        {
            // A unit whose InstanceTypeId is not a unit type is in no category, so it is neither a
            // door nor an access point.
            if (!acUnitTypeMapping.TryGetValue(acUnit.InstanceTypeId, out ACMSUnitType acUnitType))
            {
                return false;
            }

            return acUnitType.Categories.Contains(category);
        }
    }
}
