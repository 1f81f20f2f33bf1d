using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VideoOS.ACMServer.Plugin.States
{
    /// <summary>
    /// Holds StateTypeIds to add and StateTypeIds to remove from an Units current State Ids
    /// </summary>
    public class StatePartialChanges
    {
        /// <summary>
        /// The Id of the Unit those StateTypeIds has to be changed
        /// </summary>
        public string UnitId { get; set; }

        /// <summary>
        /// The Id of the UnitType of the Unit
        /// </summary>
        public string UnitTypeId { get; set; }

        /// <summary>
        /// Null for either list is printed as empty text by ToPrint.
        /// </summary>
        public IEnumerable<string> StateTypeIdsToAdd { get; set; }
        public IEnumerable<string> StateTypeIdsToRemove { get; set; }

        /// <summary>
        /// Converts into string using a neat print style
        /// </summary>
        public string ToPrint()
        {
            var sb = new StringBuilder();
            // Null lists become empty strings, so printing a partly filled change does not throw.
            string statesToAdd = string.Join(", ", StateTypeIdsToAdd ?? Enumerable.Empty<string>());
            string statesToRemove = string.Join(", ", StateTypeIdsToRemove ?? Enumerable.Empty<string>());

            // Labels are padded so the values of all four lines line up in one column.
            sb.AppendLine("StatePartialChanges UnitId               : " + UnitId);
            sb.AppendLine("                    UnitTypeId           : " + UnitTypeId);
            sb.AppendLine("                    StateTypeIdsToAdd    : " + statesToAdd);
            sb.AppendLine("                    StateTypeIdsToRemove : " + statesToRemove);

            return sb.ToString();
        }

    }
}
