/*
 * Holds one database's metadata: its name, its list of table descriptions, a version string and a
 * parameters object taken from Params.Instance when the object is built. Change tracking has two
 * levels. The object's own flag is combined with each table's IsChanged result, and
 * ClearChangeFlag resets both levels.
 */
using System.Collections.Generic;
using DLib.v2;

namespace DLib
{
    public class DBMeta
    {
        private List<DTableInfo> m_tablesInfo = new List<DTableInfo>();
        private bool m_isChanged = false;
        public string m_version = "01.00";
        private string m_dbName;
        private Params m_params = Params.Instance;

        public DBMeta()
        {

        }

        #region Props
        public Params Params
        {
            get
            {
                return m_params;
            }
            set
            {
                m_params = value;
            }
        }
        public string Name
        {
            get
            {
                return m_dbName;
            }
            set
            {
                m_dbName = value;
            }
        }
        public List<DTableInfo> TablesInfo
        {
            get
            {
                return m_tablesInfo;
            }
            set
            {
                m_tablesInfo = value;
            }
        }
        #endregion

        #region Meta functions
        /// <summary>
        /// Get if db meta is changed.
        /// </summary>
        /// <returns></returns>
        public bool IsChanged()
        {
            // Once the flag is true the tables are not asked again. Otherwise any table that
            // reports a change sets the flag, and it stays true until ClearChangeFlag, even if
            // that table later clears its own flag.
            if (!m_isChanged)
            {
                foreach (DTableInfo tinfo in m_tablesInfo)
                {
                    m_isChanged |= tinfo.IsChanged();
                }
            }
            return m_isChanged;
        }

        /// <summary>
        /// Mark db meta as changed.
        /// </summary>
        public void MarkAsChanged()
        {
            m_isChanged = true;
        }

        /// <summary>
        /// Clear db meta change flag recursively.
        /// </summary>
        public void ClearChangeFlag()
        {
            // Clears this object's flag first and then each table's, so a following IsChanged
            // returns false until something is marked again.
            m_isChanged = false;
            foreach (DTableInfo tinfo in m_tablesInfo)
            {
                tinfo.ClearChangeFlag();
            }
        }
        #endregion
    }
}
