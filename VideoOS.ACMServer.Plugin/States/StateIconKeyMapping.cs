using System.Collections.Generic;

namespace VideoOS.ACMServer.Plugin.States
{
    /// <summary>
    /// Holds a set of Current State Ids with their corresponding Icon Key
    /// </summary>
    public class StateIconKeyMapping
    {
        /// <summary>
        /// Several state ids can share the one IconKey below.
        /// </summary>
        public IEnumerable<string> StateIds { get; set; }
        public string IconKey { get; set; }
    }
}
