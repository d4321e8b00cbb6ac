/*
 * Carries a database's metadata: name, version, parameters, per-table info, an encryption flag and
 * a check string for the password. The change flag is sticky: IsChanged folds each table's flag
 * into it, and only ClearChangeFlag resets it along with the tables' flags.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using DLib.v2.Storage;
using System.Runtime.Serialization.Formatters.Binary;

namespace DLib.v2
{
	[Serializable]
	public partial class DBMeta 
	{
		private List<DTableInfo> m_tablesInfo = new List<DTableInfo>();
		private Params m_params = new Params();
		private string m_version = "02.00";
		private string m_dbName;
		private string m_password = "";
		private bool m_encrypted;
		private bool m_isChanged;
		private const string TEST_DATA = "x{36F202A9-21E4-4B1A-9516-C39210710181}x";
		
		/// <summary>
		/// Kept out of XML serialization; EncryptedData, which is serialized, lets a password
		/// supplied later be checked.
		/// </summary>
		[XmlIgnore]
		public string Password
		{
			set { m_password = value; }
			get { return m_password; }
		}
		
		public bool Encrypted 
		{
			set { m_encrypted = value; }
			get { return m_encrypted; }
		}
		
		public string EncryptedData
		{
			set;get;
		}
		
		public void EncryptTestData()
		{
			EncryptedStream stream = new EncryptedStream(null, Password);
			EncryptedData = stream.EncryptString(TEST_DATA);									
		}
		
		/// <summary>
		/// Decrypts the stored check string with the current Password and reports whether it
		/// matches the constant that EncryptTestData encrypted, so EncryptTestData must have run
		/// first.
		/// </summary>
		public bool TestEncryptedData()
		{
			EncryptedStream stream = new EncryptedStream(null, Password);
			
			string data = stream.DecryptString(EncryptedData);
			return data == TEST_DATA;
		}
		
		public string Version { set{ m_version = value; } get { return m_version; } }
		public Params Params { set { m_params = value; } get { return m_params; } }
		public string Name { get { return m_dbName; } set { m_dbName = value; } }		
		public List<DTableInfo> TablesInfo { set { m_tablesInfo = value; } get { return m_tablesInfo; } }
			
		public bool IsChanged()
		{
			if (!m_isChanged)
			{			
				foreach(DTableInfo info in m_tablesInfo)
				{
					m_isChanged |= info.IsChanged();
				}
			}
			
			return m_isChanged;
		}
		
		public void MarkAsChanged()
		{
			m_isChanged = true;
		}
		
		public void ClearChangeFlag()
		{
			m_isChanged = false;
			foreach(DTableInfo info in m_tablesInfo)
			{
				info.ClearChangeFlag();
			}
		}
	}	
}
