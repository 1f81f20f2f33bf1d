using System.Collections.Generic;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// A key and value, as plugin, system and unit properties are given
    /// </summary>
    public class ACMSProperty
    {
        public ACMSProperty()
        {
        }

        public ACMSProperty(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Base of every element of an access control configuration
    /// </summary>
    public abstract class ACMSElement
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is null only if a caller assigns null.
        /// </summary>
        public List<ACMSProperty> Properties { get; set; } = new List<ACMSProperty>();
    }

    /// <summary>
    /// Base of the types: server, unit, command, event and state types
    /// </summary>
    public abstract class ACMSType : ACMSElement
    {
        public string IconKey { get; set; }
        public List<string> Categories { get; set; } = new List<string>();
    }

    /// <summary>
    /// A type whose instances take commands, raise events and have states
    /// </summary>
    public abstract class ACMSOperationableType : ACMSType
    {
        /// <summary>
        /// These hold ids, not the type objects themselves.
        /// </summary>
        public List<string> CommandTypeIds { get; set; } = new List<string>();
        public List<string> EventTypeIds { get; set; } = new List<string>();
        public List<string> StateTypeIds { get; set; } = new List<string>();
    }

    public class ACMSServerType : ACMSOperationableType
    {
    }

    public class ACMSUnitType : ACMSOperationableType
    {
    }

    public class ACMSCommandType : ACMSType
    {
    }

    public class ACMSEventType : ACMSType
    {
    }

    public class ACMSStateType : ACMSType
    {
        public ACMSStateType()
        {
        }

        /// <summary>
        /// The given lists are stored as they are. Passing null replaces the empty default lists
        /// with null.
        /// </summary>
        public ACMSStateType(string id, string name, string iconKey, List<ACMSProperty> properties, List<string> categories)
        {
            Id = id;
            Name = name;
            IconKey = iconKey;
            Properties = properties;
            Categories = categories;
        }
    }

    /// <summary>
    /// Base of the instances: the server and its units
    /// </summary>
    public abstract class ACMSInstance : ACMSElement
    {
        public string InstanceTypeId { get; set; }
    }

    public class ACMSServer : ACMSInstance
    {
    }

    public class ACMSUnit : ACMSInstance
    {
        public string ParentUnitId { get; set; }
    }

    /// <summary>
    /// The unit type categories that the ACM Server knows
    /// </summary>
    public static class ACMSBuiltInUnitTypeCategories
    {
        public const string Door = "Door";
        public const string AccessPoint = "AccessPoint";
    }

    /// <summary>
    /// The configuration of a system: one server type and server, the types and the units
    /// </summary>
    public class ACMSConfiguration
    {
        public ACMSServerType ServerType { get; set; }
        public ACMSServer Server { get; set; }
        public List<ACMSCommandType> CommandTypes { get; set; } = new List<ACMSCommandType>();
        public List<ACMSStateType> StateTypes { get; set; } = new List<ACMSStateType>();
        public List<ACMSEventType> EventTypes { get; set; } = new List<ACMSEventType>();
        public List<ACMSUnitType> UnitTypes { get; set; } = new List<ACMSUnitType>();
        /// <summary>
        /// Every list starts empty. ServerType and Server stay null until they are set.
        /// </summary>
        public List<ACMSUnit> Units { get; set; } = new List<ACMSUnit>();
    }
}
