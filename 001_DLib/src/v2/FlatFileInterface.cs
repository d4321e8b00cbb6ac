/*
 * Contract for a flat store that adds byte values for one id or a list of ids, reads them by uint
 * index, and commits.
 */
namespace DLib.v2
{
  interface FlatFileInterface
  {
    /// <summary>
    /// resultBitField is passed by ref, so an implementation may replace the caller's bit field.
    /// </summary>
    bool GetConditionBitFieldForFlatColumn(DLib.v2.Filter.FilterColumnData filterColumnData, System.TypeCode crtTypeCode, 
      ref v2.Filter.BitFieldEx resultBitField, v2.Filter.DQueryProgressNode progress);
    uint AddValue(long id, byte[] val);
    uint AddValue(System.Collections.Generic.List<long> ids, byte[] val);
    void Truncate();
    void Commit(DLib.v2.Storage.TransactionLog _transactionLog);
    byte[] GetValue(uint index);
  }
}
