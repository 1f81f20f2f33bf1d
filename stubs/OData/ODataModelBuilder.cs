// Replacement for the OData v3 model builder (System.Web.Http.OData.Builder, Microsoft.Data.Edm; not served): the members
// the ACM Server's model calls, building a model that lists its entity sets with their keys, properties and bindings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http.OData.Builder;

namespace Microsoft.Data.Edm
{
    /// <summary>
    /// Builds no EDM model: each entity set keeps its key names, property names and navigation
    /// bindings as strings, and GetEdmModel gives the namespace and a copy of that set list, not
    /// the typed schema that the real builder produces.
    /// </summary>
    public interface IEdmModel
    {
        string Namespace { get; }

        IEnumerable<EntitySetConfiguration> EntitySets { get; }
    }
}

namespace System.Web.Http.OData.Builder
{
    public class ODataModelBuilder
    {
        private readonly List<EntitySetConfiguration> m_aEntitySets = new List<EntitySetConfiguration>();

        public string Namespace { get; set; }

        public EntitySetConfiguration<T> EntitySet<T>(string strName)
        {
            var oSet = new EntitySetConfiguration<T>(strName);
            m_aEntitySets.Add(oSet);
            return oSet;
        }

        public Microsoft.Data.Edm.IEdmModel GetEdmModel()
        {
            return new EdmModel { Namespace = Namespace, EntitySets = m_aEntitySets.ToList() };
        }

        private class EdmModel : Microsoft.Data.Edm.IEdmModel
        {
            public string Namespace { get; set; }

            public IEnumerable<EntitySetConfiguration> EntitySets { get; set; }
        }
    }

    public class EntitySetConfiguration
    {
        public string Name { get; protected set; }

        public Type ClrType { get; protected set; }

        public List<string> Keys { get; } = new List<string>();

        public List<string> Properties { get; } = new List<string>();

        /// <summary>
        /// Navigation property name and target entity set name
        /// </summary>
        public Dictionary<string, string> Bindings { get; } = new Dictionary<string, string>();

        internal static string MemberName(LambdaExpression oExpression)
        {
            var oBody = oExpression.Body is UnaryExpression oUnary ? oUnary.Operand : oExpression.Body;
            return ((MemberExpression)oBody).Member.Name;
        }
    }

    public class EntitySetConfiguration<T> : EntitySetConfiguration
    {
        internal EntitySetConfiguration(string strName)
        {
            Name = strName;
            ClrType = typeof(T);
            EntityType = new EntityTypeConfiguration<T>(this);
        }

        public EntityTypeConfiguration<T> EntityType { get; }

        public EntitySetConfiguration<T> HasManyBinding<TTarget>(Expression<Func<T, IEnumerable<TTarget>>> fnNavigation, EntitySetConfiguration<TTarget> oTargetSet)
        {
            Bindings[MemberName(fnNavigation)] = oTargetSet.Name;
            return this;
        }
    }

    public class EntityTypeConfiguration<T>
    {
        private readonly EntitySetConfiguration m_oSet;

        internal EntityTypeConfiguration(EntitySetConfiguration oSet)
        {
            m_oSet = oSet;
        }

        /// <summary>
        /// Unlike the real HasKey, this does not also add the key to Properties.
        /// </summary>
        public EntityTypeConfiguration<T> HasKey<TKey>(Expression<Func<T, TKey>> fnKey)
        {
            m_oSet.Keys.Add(EntitySetConfiguration.MemberName(fnKey));
            return this;
        }

        public EntityTypeConfiguration<T> Property<TProperty>(Expression<Func<T, TProperty>> fnProperty)
        {
            m_oSet.Properties.Add(EntitySetConfiguration.MemberName(fnProperty));
            return this;
        }

        public EntityTypeConfiguration<T> Ignore<TProperty>(Expression<Func<T, TProperty>> fnProperty)
        {
            m_oSet.Properties.Remove(EntitySetConfiguration.MemberName(fnProperty));
            return this;
        }
    }
}
