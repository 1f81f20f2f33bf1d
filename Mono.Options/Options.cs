/*
 * Declares a two-argument option callback and whether an option's value is absent, optional or
 * required.
 */
namespace Mono.Options
{
    using System.Security.Permissions;

    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);

    public enum OptionValueType
    {
        None,
        Optional,
        Required,
    }
}
