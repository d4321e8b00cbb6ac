namespace DLib.v2.Query
{
    /// <summary>
    /// Type of the <see cref="ResultSet"/>.
    /// </summary>
    public enum ResultSetType
    {
        /// <summary>
        /// Invalid.
        /// </summary>
        Invalid,

        /// <summary>
        /// Full table without filter and sorting.
        /// </summary>
        FullTable,
        
        /// <summary>
        /// <see cref="ResultSet"/> that is filtered.
        /// </summary>
        FilteredNotSorted,

        /// <summary>
        /// <see cref="ResultSet"/> that is sorted.
        /// </summary>
        SortedNotFiltered,

        /// <summary>
        /// <see cref="ResultSet"/> that is filtered and sorted.
        /// </summary>
        FilteredAndSorted,

        /// <summary>
        /// <see cref="ResultSet"/> that is non-filtered and non-sorted for a single column in a table.
        /// </summary>
        SingleColumnQuery,

        /// <summary>
        /// <see cref="ResultSet"/> that is non-filtered and non-sorted for a single flat column.
        /// </summary>
        SingleFlatColumn
    }
}
