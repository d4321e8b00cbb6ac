/*
 * Holds tunable buffer, thread, row, block and cache limits as public fields, reached through one
 * lazily created shared instance; XmlIgnore keeps that Instance property out of XML serialization.
 */
using System.Xml.Serialization;



namespace DLib
{
	public class Params
	{
        private static Params m_instance;
 		[XmlIgnore]
		public static Params Instance
		{
			get 
			{
                // Built on first read; the public constructor still permits separate instances
                // besides this one.
                if (m_instance == null)
					m_instance = new Params();
				return m_instance;
			}
		}
		
		public int  FILE_BUFFER = 10 * 1024;
		public int	NUM_THREADS	= 8;
		public uint	MAX_ROWS_PER_TABLE	= 1 << 30;
		public uint MAX_ROWS_PER_DB		= 1 << 30;
		public uint ROTATE_THRESHOLD	= 1000 * 1024 * 1024; // 1 GB
		public uint BLOCK_SIZE			= 2 * 1024;

        public Params()
		{
		}

		static Params()
		{
		}

		public int ICF_BLOCK_SIZE = 512;
		public int ICF_MAIN_BLOCK_IDS = 8;

		public int FF_THRESHOLD = 100000;
		public int FF_MAX_CACHE = 20000;
		public int FF_MAX_BLOCKS = 200000;
		public int FF_MAX_BLOCK_SIZE = 1048576;

	}
}
