using System.Collections.Generic;

namespace EvtMgrs
{
    /// <summary>
    /// Decodes the check events of the events manager's audit: the description holds
    /// "computer: ...", "check: ..." and "result: ..." lines; the category number tells whether
    /// the check passed (1) or failed (2).
    /// </summary>
    public class CheckEventMgr
    {
        private Dictionary<int, string> m_categories;

        public void Initialize()
        {
            m_categories = new Dictionary<int, string> { { 1, "Check passed" }, { 2, "Check failed" } };
        }

        private static string Field(Dictionary<string, string> fields, string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : "";
        }

        public string GetComputer(string description)
        {
            return Field(LANguardMgr.GetFields(description), "computer");
        }

        public string GetDescription(int eventID, int category)
        {
            return string.Format("Audit check {0}: {1}", eventID, GetCategory(eventID, category));
        }

        public string GetCategory(int eventID, int category)
        {
            string name;
            return m_categories != null && m_categories.TryGetValue(category, out name) ? name : "";
        }

        /// <summary>
        /// The computer, the check and its result; the important field is the check.
        /// </summary>
        public List<string> GetExtendedTags(int eventID, string description, ref string importantField)
        {
            Dictionary<string, string> fields = LANguardMgr.GetFields(description);
            importantField = Field(fields, "check");
            return new List<string> { Field(fields, "computer"), importantField, Field(fields, "result") };
        }
    }
}
