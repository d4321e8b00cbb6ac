/*
 * Keeps the list of monitored computers and the groups they belong to, read from computers.txt in
 * the data folder. GetComputerByName reloads the file on every call. GetGroup only searches the
 * lists from the last load, so it finds nothing until a name lookup has run. Group ids are not
 * stored in the file; they are handed out again at each load.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace selmcrmi.ComputersSettings
{
    public class ComputerGroupInfo
    {
        public int GroupId { get; internal set; }
        public string Name { get; internal set; }
    }

    public class ComputerInfo
    {
        public string Name { get; internal set; }
        public int GroupId { get; internal set; }
    }

    /// <summary>
    /// The monitored computers and their groups, from DataFolder\computers.txt: one "name;group"
    /// line per computer (name as NetBIOS name, FQDN or IP). Read at each lookup.
    /// </summary>
    public class ComputersManager
    {
        private List<ComputerGroupInfo> m_groups = new List<ComputerGroupInfo>();
        private List<ComputerInfo> m_computers = new List<ComputerInfo>();

        private void Load()
        {
            // The new lists are built in locals and swapped in at the end. If reading throws, the
            // lists from the previous load stay in place.
            List<ComputerGroupInfo> groups = new List<ComputerGroupInfo>();
            List<ComputerInfo> computers = new List<ComputerInfo>();
            string file = Path.Combine(Config.DataFolder, "computers.txt");
            // When the file is missing, both lists become empty and replace any earlier contents.
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] parts = line.Split(';');
                    // Lines with no semicolon or with a blank name are skipped. Fields after the
                    // second are ignored, so "PC1;Servers;x" still gives computer PC1 in group
                    // Servers.
                    if (parts.Length < 2 || parts[0].Trim().Length == 0)
                        continue;
                    // Group names match ignoring case and surrounding spaces, so "Servers" and "
                    // servers" share one id. The spelling seen first is the one kept.
                    ComputerGroupInfo group = groups.Find(g => string.Equals(g.Name, parts[1].Trim(), StringComparison.OrdinalIgnoreCase));
                    if (group == null)
                    {
                        // Ids start at 1 and follow the order in which groups first appear. The
                        // lines "A;X", "B;Y", "C;X" give X the id 1 and Y the id 2.
                        group = new ComputerGroupInfo { GroupId = groups.Count + 1, Name = parts[1].Trim() };
                        groups.Add(group);
                    }
                    // A computer listed twice is kept twice; the name lookup returns the first
                    // entry.
                    computers.Add(new ComputerInfo { Name = parts[0].Trim(), GroupId = group.GroupId });
                }
            }
            m_groups = groups;
            m_computers = computers;
        }

        /// <summary>
        /// The computer of that name (any case), or null.
        /// </summary>
        public ComputerInfo GetComputerByName(string name)
        {
            Load();
            return m_computers.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public ComputerGroupInfo GetGroup(int groupId)
        {
            return m_groups.Find(g => g.GroupId == groupId);
        }
    }
}
