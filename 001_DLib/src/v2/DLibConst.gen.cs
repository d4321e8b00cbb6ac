namespace DLib.v2
{
  public static class Const
  {
    public const byte PADDING_VALUE = 255;
    public const uint PADDING_VALUE_UINT = 4294967295;
    public const ulong PADDING_VALUE_ULONG = 18446744073709551615;
    public const uint INVALID_BLOCK_INDEX = 4294967295;
    public const uint INVALID_SIZE = 4294967295;
    /// <summary>
    /// Key bytes per entry; changing this changes the key layout and every size derived from it.
    /// </summary>
    public const byte KEY_BYTES_COUNT = 17; //!!!must change the MOD when this number changes!!!

    //key structure: 32 bits(reverse, sort, null) + KEY_MULTIPLIER(i.e. 0x20000) * (index of interconnect on disk or INDEX_INVALID_NULL if none or INDEX_INVALID_SORT)
    public const uint KEY_MULTIPLIER = 0x20000; //this is assumed power of two
    /// <summary>
    /// One below the all-ones value, so a null key never equals INVALID_BLOCK_INDEX or the padding
    /// value.
    /// </summary>
    public const uint NULL_VALUE_KEY = 0xFFFFFFFE;

    /// <summary>
    /// Record ids take five bytes, so ids stay below 2^40.
    /// </summary>
    public const int REC_ID_SIZE = 5;
    /// <summary>
    /// Twice 512 * 1024, so 1048576 new records at most before the cache is updated instead of
    /// recomputed.
    /// </summary>
    public const uint MAX_NEW_RECORDS_TO_UPDATE_CACHE = 2 * 512 * 1024; //preallocating 512 * 1024 buffer of UInt records = 5 Mb
    public const uint MAX_NEW_RECORDS_TO_FETCH_ONCE = 32768; 
    /// <summary>
    /// Below 1000 records the query is recomputed rather than filled from the cache file.
    /// </summary>
    public const uint MIN_TOTAL_RECORDS_TO_APPLY_CACHE_FILL = 1000; //reading cache file is very quick, it's better to re-compute the query when there are just few records.

    //special values for DQFlatFile.ColNo
    public const short COLUMN_NUMBER_MULTI = short.MinValue; //datetime, anonimizari etc, for these all the related search filters will be evaluated on flat because of performance
    /// <summary>
    /// Column number sentinels are negative so they never clash with a real column index; MULTI
    /// uses short.MinValue to stay apart from -2 and -3.
    /// </summary>
    public const short COLUMN_NUMBER_UNINITIALIZED = -2; //uninitialized column number
    public const short COLUMN_NUMBER_INVALID = -3; //search was executed on a unknown column

    /// <summary>
    /// Both file headers are a fixed 512 bytes, so data starts at offset 512.
    /// </summary>
    public const int VALUES_FILE_HEADER_LENGTH = 512;
    public const int PROWS_FILE_HEADER_LENGTH = 512;

    //constants to control IC count limit (more constants in DLibIC.gen.cs)
    public const int IC_MAX_NUMBER_OF_NODES = 512 * 1024; //K nodes
    /// <summary>
    /// When the node limit of 524288 is reached, 10240 nodes are removed at a time.
    /// </summary>
    public const int IC_NODES_TO_REMOVE = 10 * 1024; //K nodes

    /* different read-ahead block size depending if there are more column per column group or just few.
       tests performed with a relatively small db 676371 Transdocs and read-ahead of 2Mb wher just fine */
    public const int READAHEAD_SIZE = 4 * 1024 * 1024;
    /// <summary>
    /// Big autogrow is 8 MB and small is 1 MB.
    /// </summary>
    public const int AUTOGROW_SIZE_BIG = 8192 * 1024;
    public const int AUTOGROW_SIZE_SMALL = 1024 * 1024;
    /// <summary>
    /// Encrypted streams are processed in 16 byte blocks.
    /// </summary>
    public const int ENCRYPTED_STREAM_BLOCK_SIZE = 16;

    /// <summary>
    /// Success is zero and every failure is negative, and each name matches a resource string key.
    /// </summary>
    public const int QUERY_INVALID_INPUT_VALUE = -12;
    public const int QUERY_VALUES_IN_SET_NOT_SUPPORTED = -11;
    public const int QUERY_NO_COLUMNS_FOR_ANY_SEARCH = -10;
    public const int QUERY_INTERNAL_FORMAT_ERROR = -9;
    public const int QUERY_WITH_NO_TABLE = -8;
    public const int QUERY_WITH_SORT_ON_EMPTY = -7;
    public const int QUERY_WITH_SORT_ON_FLAT = -6;
    public const int QUERY_ON_ANONYMIZED_FIELD = -5;
    public const int QUERY_COMPILE_SUCCESS = 0;
    public const int QUERY_NOT_FOUND = -4;
    public const int PROGRESS_OBJECT_NOT_INITIALIZED = -3;
    public const int QUERY_EXECUTION_FAILED = -2;
    public const int QUERY_EXECUTION_IN_PROGRESS = -1;
    /// <summary>
    /// Stopping by the user was added below the others as -13, out of order with the list.
    /// </summary>
    public const int QUERY_STOPPED_BY_THE_USER = -13;

	/// <summary>
	/// Result sets of up to 4096 records are sorted in memory.
	/// </summary>
	public const long MEMORY_SORT_RECORDS_COUNT_THRESHOLD = 4096;
    /// <summary>
    /// Values in a set are separated by a semicolon, so values themselves cannot contain one.
    /// </summary>
    public const string VALUES_IN_SET_SEPARATOR = ";";
		
	/// <summary>
    /// Needs DISC space in bytes
    /// </summary>
    public const long LIMIT_DISK_SPACE = 1L * 1024L * 1024L * 1024L; // 1073741824L;

    /// <summary>
    /// The LIMIT_MAX_RECORDS constant represents the maximum result record number that should be generated.
    /// Needs DISC space, as well since the records will be saved in a file.
    /// </summary>
    public const long LIMIT_MAX_RECORDS = 2147483648L;
    }
}
