using System;
using DLib.v2;

namespace DLib.Interfaces
{
    /// <summary>
    /// Interface implemented by all versions of DBase.
    /// </summary>
    public abstract class IDBase : MarshalByRefObject
    {
        /// <summary>
        /// Get table descriptor
        /// </summary>
        public abstract IDTable GetTable(string tableName);

        /// <summary>
        /// Does table exist?
        /// </summary>
        public abstract bool HasTable(string tableName);

        /// <summary>
        /// DB Metadata
        /// </summary>
        public abstract DBMeta Metadata { get; }
    }
}
