using System.Collections.Generic;
using System.Linq;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Extensions method applied to IEnumerable of ACMSProperty objects
    /// </summary>
    public static class ACExtensions
    {
        /// <summary>
        /// Extract specified property from properties property bag and cast it to the type T
        /// </summary>
        /// <typeparam name="T">datatype to be returned from this method</typeparam>
        /// <param name="properties">property collection</param>
        /// <param name="propertyKey"> property key to search for</param>
        /// <returns></returns>
        public static T GetPropertyValue<T>(this IEnumerable<ACMSProperty> properties, string propertyKey)
        {
            T ret = default(T);
            // Keys are compared with object.Equals, and the first matching property wins.
            var value = properties?.Where(p => Equals(p.Key, propertyKey))?.FirstOrDefault()?.Value;
            if (value != null)
            {
                // Text is parsed with the invariant culture, so "1.5" becomes 1.5 on any machine
                // locale. A missing property or null value gives default(T), and unparsable text
                // throws.
                ret = (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, System.Globalization.CultureInfo.InvariantCulture, value);
            }
            return ret;
        }
    }
}
