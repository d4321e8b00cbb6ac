using System;
using System.Collections.Generic;
using System.Reflection;

namespace EvtMgrs
{
    /// <summary>
    /// Decodes the events of the LANguard scanner: the description is its scan summary, one
    /// "field: value" line per field of LANguardEvent (e.g. "computer: PC1", "highVulnerabilities: 3").
    /// </summary>
    public class LANguardMgr
    {
        /// <summary>
        /// The "name: value" lines of a description, names in any case.
        /// </summary>
        internal static Dictionary<string, string> GetFields(string description)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in (description ?? "").Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            return fields;
        }

        /// <summary>
        /// The scan summary written in the description.
        /// </summary>
        private static LANguardEvent GetScanSummary(string description)
        {
            LANguardEvent scan = new LANguardEvent();
            foreach (KeyValuePair<string, string> field in GetFields(description))
            {
                FieldInfo info = typeof(LANguardEvent).GetField(field.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                int number;
                if (info != null && info.FieldType == typeof(string))
                    info.SetValue(scan, field.Value);
                else if (info != null && info.FieldType == typeof(int) && int.TryParse(field.Value, out number))
                    info.SetValue(scan, number);
            }
            return scan;
        }

        public string GetComputer(string description)
        {
            return GetScanSummary(description).computer;
        }

        public string GetDescription(int eventID, int category)
        {
            return string.Format("LANguard scan result {0}", eventID);
        }

        public string GetCategory(int eventID, int category)
        {
            return "LANguard scan";
        }

        /// <summary>
        /// The computer, the number of vulnerabilities, of dangerous open ports, of missing
        /// patches and of missing service packs; the important field is the computer.
        /// </summary>
        public List<string> GetExtendedTags(int eventID, string description, ref string importantField)
        {
            LANguardEvent scan = GetScanSummary(description);
            importantField = scan.computer;
            return new List<string> { scan.computer, scan.GetNumberOfVulnerabilities().ToString(),
                scan.GetNumberOfDangerousPorts().ToString(), scan.missingPatches.ToString(), scan.missingServicePacks.ToString() };
        }
    }
}
