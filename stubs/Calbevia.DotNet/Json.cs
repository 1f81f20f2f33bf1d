// Replacement for the maker's Calbevia.DotNet.Json (not available): attributes, settings and serializer handed on to Newtonsoft.Json.
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Serialization;

namespace Calbevia.DotNet.Json
{
    /// <summary>
    /// The member is not written to nor read from JSON
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonIgnoreAttribute : Attribute
    {
    }

    /// <summary>
    /// A description written as a comment before the member when comments are serialized
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonDescriptionAttribute : Attribute
    {
        public JsonDescriptionAttribute(string strDescription)
        {
            Description = strDescription;
        }

        public string Description { get; private set; }
    }

    public enum Formatting
    {
        None,
        Indented,
    }

    public class JsonSerializerSettings : Newtonsoft.Json.JsonSerializerSettings
    {
        /// <summary>
        /// Handle the members marked for encryption (none of the settings classes marks any)
        /// </summary>
        public bool UseEncryptionAttribute { get; set; }

        /// <summary>
        /// Write each JsonDescription as a comment before its member
        /// </summary>
        public bool SerializeComments { get; set; }
    }

    public class JsonSerializer : Newtonsoft.Json.JsonSerializer
    {
        /// <summary>
        /// Only SerializeComments is read from the settings in this stub; Formatting,
        /// NullValueHandling and the other inherited Newtonsoft.Json settings are not applied,
        /// unlike Newtonsoft.Json's JsonSerializer.Create, which copies them onto the new
        /// serializer.
        /// </summary>
        public static JsonSerializer Create(JsonSerializerSettings oSettings)
        {
            var oSerializer = new JsonSerializer();
            oSerializer.ContractResolver = new CalbeviaContractResolver();
            if (oSettings.SerializeComments)
            {
                oSerializer.Converters.Add(new DescriptionCommentConverter());
            }
            return oSerializer;
        }

        private class CalbeviaContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo oMember, Newtonsoft.Json.MemberSerialization eMemberSerialization)
            {
                var oProperty = base.CreateProperty(oMember, eMemberSerialization);
                if (oMember.GetCustomAttribute<JsonIgnoreAttribute>() != null)
                {
                    oProperty.Ignored = true;
                }
                return oProperty;
            }
        }

        /// <summary>
        /// Writes the objects that have described members, each description as a comment before its member
        /// </summary>
        private class DescriptionCommentConverter : Newtonsoft.Json.JsonConverter
        {
            public override bool CanRead => false;

            public override bool CanConvert(Type oType)
            {
                return oType.GetProperties().Any(p => p.GetCustomAttribute<JsonDescriptionAttribute>() != null);
            }

            public override void WriteJson(Newtonsoft.Json.JsonWriter oWriter, object oValue, Newtonsoft.Json.JsonSerializer oSerializer)
            {
                var oContract = (JsonObjectContract)oSerializer.ContractResolver.ResolveContract(oValue.GetType());
                oWriter.WriteStartObject();
                foreach (var oProperty in oContract.Properties.Where(p => !p.Ignored && p.Readable))
                {
                    var oDescription = oValue.GetType().GetProperty(oProperty.UnderlyingName)?.GetCustomAttribute<JsonDescriptionAttribute>();
                    if (oDescription != null)
                    {
                        oWriter.WriteComment(oDescription.Description);
                    }
                    oWriter.WritePropertyName(oProperty.PropertyName);
                    oSerializer.Serialize(oWriter, oProperty.ValueProvider.GetValue(oValue));
                }
                oWriter.WriteEndObject();
            }

            public override object ReadJson(Newtonsoft.Json.JsonReader oReader, Type oType, object oExisting, Newtonsoft.Json.JsonSerializer oSerializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}

namespace Calbevia.DotNet.Json.Linq
{
    /// <summary>
    /// A JSON object, handed on to Newtonsoft.Json.Linq
    /// </summary>
    public class JObject
    {
        private readonly Newtonsoft.Json.Linq.JObject m_oObject;
        private object m_oSource;
        private JsonSerializer m_oSerializer;

        private JObject(Newtonsoft.Json.Linq.JObject oObject)
        {
            m_oObject = oObject;
        }

        public static JObject Parse(string strJson)
        {
            return new JObject(Newtonsoft.Json.Linq.JObject.Parse(strJson));
        }

        /// <summary>
        /// The object as JSON; ToString writes it with the serializer, so that its comments are kept
        /// </summary>
        public static JObject FromObject(object oValue, JsonSerializer oSerializer)
        {
            return new JObject(Newtonsoft.Json.Linq.JObject.FromObject(oValue, oSerializer)) { m_oSource = oValue, m_oSerializer = oSerializer };
        }

        public JProperty Property(string strName)
        {
            var oProperty = m_oObject.Property(strName);
            return oProperty == null ? null : new JProperty(oProperty);
        }

        public string ToString(Formatting eFormatting)
        {
            if (m_oSource == null)
            {
                return m_oObject.ToString((Newtonsoft.Json.Formatting)eFormatting);
            }
            using (var oWriter = new System.IO.StringWriter())
            {
                // This sets Formatting on the serializer given to FromObject, and the value stays
                // on it after this call. Newtonsoft.Json's JObject.ToString(Formatting) writes the
                // token itself and leaves no serializer changed.
                m_oSerializer.Formatting = (Newtonsoft.Json.Formatting)eFormatting;
                m_oSerializer.Serialize(oWriter, m_oSource);
                return oWriter.ToString();
            }
        }

        public override string ToString()
        {
            return m_oObject.ToString();
        }
    }

    /// <summary>
    /// A property of a JSON object
    /// </summary>
    public class JProperty
    {
        private readonly Newtonsoft.Json.Linq.JProperty m_oProperty;

        internal JProperty(Newtonsoft.Json.Linq.JProperty oProperty)
        {
            m_oProperty = oProperty;
        }

        public Newtonsoft.Json.Linq.JToken Value => m_oProperty.Value;

        public object ToObject(Type oType)
        {
            return m_oProperty.Value.ToObject(oType);
        }
    }
}
