/*
 * Data passed between the ACM Server and its plugins: icons, property definitions and their
 * validation results, credentials, command results, alarms, events, states, credential holder
 * searches, and the status of configuration fetches. ACMSBooleanList pairs its two lists by
 * position. In the fetch status arguments, the constructor used decides which members are set: an
 * error message, a progress value with its message, or a finished configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calbevia.ACMServer.Plugins
{
    public class ACMSIcon
    {
        public string Key { get; set; }
        public string Id { get; set; }
        public string MediaType { get; set; }
        public byte[] Icon { get; set; }
    }

    public class ACMSPropertyDefinition
    {
        public string Key { get; set; }
        public string DefaultValue { get; set; }
        public string DisplayName { get; set; }
        public int Importance { get; set; }
        public bool RequireReconnect { get; set; }
        public string ToolTip { get; set; }
        public string ValueType { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new definition can be enumerated without a null check
        /// unless a caller sets it to null.
        /// </summary>
        public List<ACMSProperty> ValueTypeProperties { get; set; } = new List<ACMSProperty>();
    }

    /// <summary>
    /// The errors found in a set of properties, by property key
    /// </summary>
    public class ACMSPropertyValidationResult
    {
        /// <summary>
        /// Keyed by property key, so each property has at most one message. Setting the same key
        /// again through the indexer replaces the message, while Add with a duplicate key throws.
        /// </summary>
        public Dictionary<string, string> Errors { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// A new result has no errors and is therefore valid until an error is added.
        /// </summary>
        public bool IsValid => Errors.Count == 0;
    }

    public class ACMSLoginCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ACMSFetchRequest
    {
        public DateTime RequestStart { get; set; }
        public ACMSLoginCredentials Credentials { get; set; }
    }

    public class ACMSPersonalizedExecCmdInfo
    {
        public string OperationalInstanceId { get; set; }
        public string CommandTypeId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class ACMSCommandResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class ACMSAlarm
    {
        public string Id { get; set; }
        public string SourceId { get; set; }
        public string State { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class ACMSAlarmChangedEventArgs
    {
        public ACMSAlarm Alarm { get; set; }
    }

    /// <summary>
    /// An event of an operationable instance
    /// </summary>
    public class ACMSEvent
    {
        public string Id { get; set; }
        public string EventTypeId { get; set; }
        public string OperationableInstanceId { get; set; }
        public DateTime Timestamp { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The current state types of an operationable instance
    /// </summary>
    public class ACMSState
    {
        public string OperationableInstanceId { get; set; }
        public List<string> StateTypeIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// Ids with an enabled flag each
    /// </summary>
    public class ACMSBooleanList
    {
        /// <summary>
        /// Ids and Values are matched by index: Values[i] is the flag of Ids[i].
        /// </summary>
        public List<string> Ids { get; set; } = new List<string>();
        public List<bool> Values { get; set; } = new List<bool>();

        public IEnumerable<Tuple<string, bool>> Get()
        {
            // Zip stops at the shorter list, so surplus entries are dropped: 3 ids and 2 values
            // give 2 pairs. ToList builds the pairs once, so later edits to either list do not
            // change the returned sequence.
            return Ids.Zip(Values, Tuple.Create).ToList();
        }
    }

    public class ACMSCredentialHolder
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class ACMSSearchCredentialHoldersFilter
    {
        public string Name { get; set; }
        /// <summary>
        /// Defaults to 100 when the caller does not set it. Nothing here applies the limit; it is
        /// only read by whatever performs the search.
        /// </summary>
        public int MaxResults { get; set; } = 100;
    }

    public class ACMSCredentialHolderSearchResults
    {
        public List<ACMSCredentialHolder> CredentialHolders { get; set; } = new List<ACMSCredentialHolder>();
        public bool MoreAvailable { get; set; }
    }

    /// <summary>
    /// A fetch of the configuration: its progress, its error or its result
    /// </summary>
    public class ACMSFetchConfigurationStatusChangedEventArgs
    {
        /// <summary>
        /// Error form: Progress stays 0, and ProgressMessage and Configuration stay null.
        /// </summary>
        public ACMSFetchConfigurationStatusChangedEventArgs(Guid systemId, Exception error, string errorMessage)
        {
            SystemId = systemId;
            Error = error;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Progress form: ErrorMessage and Configuration stay null, and the progress value is
        /// stored without any range check.
        /// </summary>
        public ACMSFetchConfigurationStatusChangedEventArgs(Guid systemId, Exception error, double progress, string progressMessage)
        {
            SystemId = systemId;
            Error = error;
            Progress = progress;
            ProgressMessage = progressMessage;
        }

        public ACMSFetchConfigurationStatusChangedEventArgs(Guid systemId, Exception error, ACMSConfiguration configuration)
        {
            SystemId = systemId;
            Error = error;
            // The configuration form fixes Progress at 1.0 whether or not an error is also passed.
            Progress = 1.0;
            Configuration = configuration;
        }

        /// <summary>
        /// Every property is get-only and set once by a constructor, so the arguments cannot change
        /// after they are created.
        /// </summary>
        public Guid SystemId { get; }
        public Exception Error { get; }
        public string ErrorMessage { get; }
        public double Progress { get; }
        public string ProgressMessage { get; }
        public ACMSConfiguration Configuration { get; }
    }

    /// <summary>
    /// A fetch of a user's configuration: its progress, its error or its result
    /// </summary>
    public class ACMSFetchPersonalizedConfigurationStatusChangedEventArgs : ACMSFetchConfigurationStatusChangedEventArgs
    {
        /// <summary>
        /// Each constructor passes its arguments to the matching base constructor and adds the user
        /// the fetch was made for.
        /// </summary>
        public ACMSFetchPersonalizedConfigurationStatusChangedEventArgs(Guid systemId, Exception error, string errorMessage, string username) : base(systemId, error, errorMessage)
        {
            Username = username;
        }

        public ACMSFetchPersonalizedConfigurationStatusChangedEventArgs(Guid systemId, Exception error, double progress, string progressMessage, string username) : base(systemId, error, progress, progressMessage)
        {
            Username = username;
        }

        public ACMSFetchPersonalizedConfigurationStatusChangedEventArgs(Guid systemId, Exception error, ACMSConfiguration configuration, string username, string configVersion) : base(systemId, error, configuration)
        {
            Username = username;
            // ConfigVersion is set only together with a configuration; the error and progress
            // forms leave it null.
            ConfigVersion = configVersion;
        }

        public string Username { get; }
        public string ConfigVersion { get; }
    }
}
