/*
 * Static entry points to the main database and its tables, plus a pool of pre-created rows for
 * each table. Most members reach GetMainDBase, which compares the server's main database id with
 * the last one seen and empties the row pool when it differs. MainDBaseGetRow and GetMainDBase
 * share one lock on the DLibAPI type, so a reset cannot interleave with a pool read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using selmcrmi;
using selmcrmi.DbConnections;

namespace DLib.v2
{
	/// <summary>
	/// API exposed to the outside by the DLib in m:n w2.0
	/// </summary>
	public static class DLibAPI
	{
		/// <summary>
		/// Rows created for a table each time its pool runs empty.
		/// </summary>
		private const int ROWS_CHUNK = 10000;

		public static DBase GetMainDBase()
		{
			DBase mainDb = ServerMgr.GetServerInterface().GetMainDBase();
			
			// the lock of MainDBaseGetRow, which uses the cache meanwhile
			lock (typeof(DLibAPI))
			{
				if (mainDb.Id != MainDbId)
				{
					LANDETROLog.LogInfo("Main database changed, resetting cache");
					MainDbId = mainDb.Id;
					ResetCache();
				}
			}

			return mainDb;
		}

		/// <summary>
		/// Falls back to the main database when connId is null or unknown. A known id also becomes
		/// DbConnsMgr.ActiveConnId.
		/// </summary>
		public static DLib.v2.DBase GetActiveDB(Guid? connId)
		{
			try
			{
				DBase dbase = GetMainDBase();
				if (connId != null)
				{
					DbConnInfo info = DbConnsMgr.GetDbConnById((Guid)connId);
					if (info != null)
					{
						DbConnsMgr.ActiveConnId = info.Id;
						dbase = ServerMgr.GetServerInterface().GetDBase(info.Path, info.DbName);
					}
				}

				return dbase;
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
				throw exc;
			}
		}

		public static DTable GetMainDBaseTable(string tableName)
		{
			return GetMainDBase().GetTable(tableName);
		}

		public static List<DRow> MainDBaseGetNRows(string tableName, int count)
		{
			DTable table = GetMainDBaseTable(tableName);
			return Common.Utils.CreateNRows(count, table, table.Info, table.NumFixedCols);
		}

		/// <summary>
		/// Inserts all rows in one packed call. A failed insert is retried once, and false is
		/// returned only if preparation or the retry throws.
		/// </summary>
		public static bool MainDBaseInsertNRows(string tableName, List<DRow> rows)
		{
			try
			{
				foreach (DRow row in rows)
				{
					row.PrepareForInsert();
				}
				try
				{
					GetMainDBaseTable(tableName).InsertPacked(Common.Utils.PackRows(rows));
				}
				catch (Exception exc)
				{
					LANDETROLog.LogExceptionEx("Exception when inserting row, a retry will be made:", exc);
					GetMainDBaseTable(tableName).InsertPacked(Common.Utils.PackRows(rows));
				}

				return true;
			}
			catch (Exception exc)
			{
				LANDETROLog.LogException(exc);
				return false;
			}
		}

		/// <summary>
		/// Hands out rows from a pool keyed by lowercased table name, taking the last one so
		/// removal from the list is cheap. A missing or empty pool is refilled with ROWS_CHUNK new
		/// rows.
		/// </summary>
		public static DRow MainDBaseGetRow(string tableName)
		{
			DRow row = null;
			tableName = tableName.ToLowerInvariant();
			List<DRow> rows;
			lock (typeof(DLibAPI))
			{
				// Runs the main database check first, so rows of an older main database go.
				GetMainDBase();
				if (!m_rowCache.TryGetValue(tableName, out rows))
				{
					rows = MainDBaseCreateNRows(tableName, ROWS_CHUNK);
					m_rowCache[tableName] = rows;
				}
				else if (rows.Count == 0)
				{
					rows = MainDBaseCreateNRows(tableName, ROWS_CHUNK);
					m_rowCache[tableName] = rows;
				}

				row = rows[rows.Count - 1];
				rows.RemoveAt(rows.Count - 1);
			}

			return row;
		}

		public static List<DRow> MainDBaseCreateNRows(string tableName, int rowCount)
		{
			DTable table = GetMainDBaseTable(tableName);
			return Common.Utils.CreateNRows(rowCount, table, table.Info, table.NumFixedCols);
		}

		private static string MainDbId = "";
		/// <summary>
		/// Shared by MainDBaseGetRow and ResetCache; it is only touched while the DLibAPI type lock
		/// is held.
		/// </summary>
		private static Dictionary<string, List<DRow>> m_rowCache = new Dictionary<string, List<DRow>>();

		private static void ResetCache()
		{
			m_rowCache.Clear();
		}


	}
}
