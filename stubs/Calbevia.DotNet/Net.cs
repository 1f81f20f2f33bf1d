// Replacement for the maker's Calbevia.DotNet.Net (not available): decoding of URI-encoded parameters.
using System;

namespace Calbevia.DotNet.Net
{
    public static class UriEncoding
    {
        public static string DecodeUriParameter(string strParameter)
        {
            return strParameter == null ? null : Uri.UnescapeDataString(strParameter.Replace('+', ' '));
        }
    }
}
