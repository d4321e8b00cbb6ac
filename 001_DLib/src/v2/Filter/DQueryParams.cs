/*
 * Carries a table together with its query, given either as a query object or as a serialized
 * string; the constructor used leaves the other one null.
 */
namespace DLib.v2.Filter
{
	public class DQueryParams
	{
		private DTable m_table;
		private DQuery m_query;
		private string m_serializedQuery;

		private DQueryParams()
		{
		}

		public DQueryParams(DTable table, DQuery query)
		{
			m_table = table;
			m_query = query;
			m_serializedQuery = null;
		}

		public DQueryParams(DTable table, string serializedQuery)
		{
			m_table = table;
			m_query = null;
			m_serializedQuery = serializedQuery;
		}

        public DTable Table
        {
            get { return m_table; }
        }

        public DQuery Query
        {
            get { return m_query; }
        }

        public string SerializedQuery
        {
            get { return m_serializedQuery; }
        }
	}
}
