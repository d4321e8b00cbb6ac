using System;

namespace DLib.v2.Filter
{
  [Serializable]
  public enum DQueryOperationType
  {
    /// <summary>
    /// The first three members have fixed numbers; later ones follow in order, so inserting a
    /// member renumbers everything after it.
    /// </summary>
    QueryRoot = 0,  //root of the query execution graph
    QueryTypeDetermination = 1,  //creates a ResultSet
    QueryEvaluation = 2,  //executed next to the QueryTypeDetermination and retuns a final result set
    /// <summary>
    /// Assumes all result nodes have the same ordinals.
    /// </summary>
    FilterEvaluation, //tries to execute filters using all the possible optimizations ... assumes the result nodes are all with the same ordinals!!! 
    ColumnMatchTableScan,  //A special DQueryOperation class that uses a table scan to evaluate any operation between a column and a constant
    SingleColumnFilterEvaluation,  //evaluates a DQueryDBFilter node
    AndSingleColumnFilterEvaluation, //evaluates an AND node between 1 or more DQueryDBFilter 
    OrSingleColumnFilterEvaluation, //evaluates an OR node between 1 or more DQueryDBFilter nodes 
    SingleFlatColumnFilterEvaluation, //evaluates a DQueryFlatFilter node
    ColumnValuesMerge, //merges two columns keys into one tmp file
    ColumnConditionEvaluation, //merges the column values with the key values to check if they match a condition (i.e. a>b or a=b or a<b etc.)	
    /// <summary>
    /// Deletes the previous temporary file once the negated result is written.
    /// </summary>
    ColumnResultNegation, //negates the result from a ColumnConditionEvaluation. Next to the result, the previous tmp file is deleted.		
    AndMultiColumnFilterEvaluation,
    /// <summary>
    /// Runs all single column filters first, then evaluates the rest on their result with a
    /// clustered table scan.
    /// </summary>
    OrMultiColumnFilterEvaluation,  //evaluate multi column filters using a ClusteredTableScan operation (first execute all single column filters and then use the result to evaluate the other filters).
    BitFieldAnd,  //do an AND operation on two DBitField
    BitFieldOr, //do an OR operation on two DBitField
    BitFieldNegation, //negates a DBitField
    SortOperation,  //sorts a key list using sort master or manual
    /// <summary>
    /// Turns keys into record numbers and sort master dependencies into column ones.
    /// </summary>
    ResultKeysTransform, //transforms keys into record number and sort master dependencies into column ones
    CacheFileSaving,  //save cache
    CacheFileLoading, //load cache
    CacheFileFilterNotSortedLoad, //read FilterNotSorted cache
    CacheFileFilterAndSortedLoad, //read FilterAndSorted cache
    AppendToFilterNotSortedCache, //append new key to FilterNotSorted cache
    AppendToFilterAndSortedCache, //append new (sorted) key to FilterAndSorted cache
    AppendToSingleFlatColumnCache, //append new values to cache
    BitFieldToFile, //create a file with keys from a bit filed
    BitFieldWithSortToFile, //create a file with sorted keys from a bit filed with sort
    KeyListToBitField, //get a bitfield out of a key list
  }

  /// <summary>
  /// Status moves from PreRun to Run to Finished.
  /// </summary>
  [Serializable]
  public enum DQueryOperationExecutionStatus { PreRun = 0, Run, Finished, }

  /// <summary>
  /// Invalid is zero so a default value is never taken for a real result type.
  /// </summary>
  public enum ResultSetType { Invalid = 0, FullTable, FilteredNotSorted, SortedNotFiltered, FilteredAndSorted, SingleColumnQuery, SingleFlatColumn }
}
