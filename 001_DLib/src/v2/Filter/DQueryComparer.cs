/*
 * Orders queries by table name ignoring case, then filter tree, then sorter; a null query or null
 * table sorts before a non-null one.
 */
using System;
using DLib.Common;
using System.Collections;
using System.Collections.Generic;

namespace DLib.v2.Filter
{
	public class DQueryComparer : IComparer<DQuery>
	{
		public int Compare(DQuery query1, DQuery query2)
		{
			if(null == query1)
			{
				if(null == query2)
				{
					return 0;
				}
				else
				{
					return -1;
				}
			}

			if(null == query2)
			{
				return 1;
			}

			if(null == query1.Table)
			{
				if(null == query2.Table)
				{
					return 0;
				}
				else
				{
					return -1;
				}
			}

			if(null == query2.Table)
			{
				return 1;
			}

			var res = string.Compare(query1.Table.Name, query2.Table.Name, StringComparison.InvariantCultureIgnoreCase);
			if(0 != res)
			{
				return res;
			}

			// After the table name only the filter tree and sorter count, so queries with
			// different IDs, caches or line lists but equal trees compare as 0.
			res = new DFilterExpressionTreeComparer().Compare(query1.m_filter, query2.m_filter);
			if(0 != res)
			{
				return res;
			}

			res = new DSorterComparer().Compare(query1.m_sort, query2.m_sort);
			return res;
		}
	}
}
