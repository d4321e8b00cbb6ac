namespace CmdLineCommon
{
    /// <summary>
    /// Failures of DTable.DeleteData; 0 is success.
    /// </summary>
    public enum ErrorCode
    {
        DeleteError_InvalidQueryID = 1,
        DeleteError_InvalidResultSetType = 2,
        DeleteError_AddRecordsFailed = 3
    }
}
