/*
 * Keeps two lists of items, standard and virtual, behind one IList view that addresses them by
 * signed index. Indexes from zero up select StandardColumns, and -1, -2, ... select VirtualColumns
 * entries 0, 1, .... IndexOf, Insert, RemoveAt and the indexer all apply the same mapping, so an
 * index returned by IndexOf can be passed back to them. Enumeration and CopyTo put all virtual
 * items first and then the standard ones. Add appends to the standard list and AddVirtual to the
 * virtual one.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DLib.v2 {
    [Serializable]
    public class ColumnCollectionEnumerator<T> : IEnumerator<T> {
        ColumnCollection<T> m_columnCollection;
        bool m_virtualEnumerator;
        public IEnumerator<T> m_enumerator;

        public ColumnCollectionEnumerator(ColumnCollection<T> collection) {
            m_columnCollection = collection;
            Reset();
        }

        #region IEnumerator<T> Members

        public object Current {
            get {
                return m_enumerator.Current;
            }
        }

        /// <summary>
        /// When the virtual list runs out, the enumerator switches once to the standard list and
        /// advances it, so the caller sees one sequence. The flag stops a second switch, so false
        /// is returned as soon as the standard list ends.
        /// </summary>
        public bool MoveNext() {
            bool res = m_enumerator.MoveNext();
            if (!res && m_virtualEnumerator) {
                m_virtualEnumerator = false;
                m_enumerator = m_columnCollection.StandardColumns.GetEnumerator();
                res = m_enumerator.MoveNext();
            }
            return res;
        }

        T IEnumerator<T>.Current {
            get { return m_enumerator.Current; }
        }

        public void Reset() {
            m_virtualEnumerator = true;
            m_enumerator = m_columnCollection.VirtualColumns.GetEnumerator();
        }

        #endregion // IEnumerator<T> Members

        #region IDisposable Members
        
        public void Dispose() {}
        
        #endregion // IDisposable Members
    }

    [Serializable]
    public class ColumnCollection<T> : IList<T> {

        public ColumnCollection() {
            StandardColumns = new List<T>();
            VirtualColumns = new List<T>();
        }

        public List<T> StandardColumns { get; set; }
        public List<T> VirtualColumns { get; set; }

        #region IList<T> Members

        /// <summary>
        /// Standard items are searched first, so an item in both lists yields its standard index. A
        /// virtual hit at position 2 is returned as -2 - 1 = -3.
        /// </summary>
        public int IndexOf(T item) {
            int res = StandardColumns.IndexOf(item);
            if (res < 0) {
                res = VirtualColumns.IndexOf(item);
                if (res >= 0)
                    res = -res - 1;
            }
            return res;
        }

        public void Insert(int index, T item) {
            // A negative index -n goes to virtual position n - 1; for example, -1 inserts at the
            // head of the virtual list.
            if (index < 0)
                VirtualColumns.Insert(-index - 1, item);
            else
                StandardColumns.Insert(index, item);
        }

        public void RemoveAt(int index) {
            if (index < 0)
                VirtualColumns.RemoveAt(-index - 1);
            else
                StandardColumns.RemoveAt(index);
        }

        public T this[int index] {
            get {
                if (index < 0)
                    return VirtualColumns[-index - 1];
                else
                    return StandardColumns[index];
            }
            set {
                if (index < 0)
                    VirtualColumns[-index - 1] = value;
                else
                    StandardColumns[index] = value;
            }
        }

        #endregion

        #region ICollection<T> Members

        public void Add(T item) {
            StandardColumns.Add(item);
        }

        public void AddVirtual(T item) {
            VirtualColumns.Add(item);
        }

        public void Clear() {
            VirtualColumns.Clear();
            StandardColumns.Clear();
        }

        public bool Contains(T item) {
            return VirtualColumns.Contains(item) || StandardColumns.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex) {
            VirtualColumns.CopyTo(array, arrayIndex);
            StandardColumns.CopyTo(array, arrayIndex + VirtualColumns.Count);
        }

        /// <summary>
        /// Lowest valid signed index: with three virtual items it is -3, which addresses
        /// VirtualColumns[2].
        /// </summary>
        public int Min { get { return -VirtualColumns.Count; } }
        public int AbsCount { get { return StandardColumns.Count; } }

        /// <summary>
        /// Counts standard columns only. TotalCount includes the virtual ones, and is the count
        /// that the collection interface (a List or an array filled through CopyTo) sees.
        /// </summary>
        public int Count {
            get { return StandardColumns.Count; }
        }

        int ICollection<T>.Count {
            get { return TotalCount; }
        }

        public int TotalCount {
            get { return StandardColumns.Count + VirtualColumns.Count; }
        }

        public bool IsReadOnly {
            get { return false; }
        }

        public bool HasIndex(int index) {
            // True for indexes from -VirtualColumns.Count up to StandardColumns.Count - 1; with 2
            // virtual and 4 standard items, -2 through 3 pass.
            return index < StandardColumns.Count && index > -VirtualColumns.Count - 1;
        }

        public bool Remove(T item) {
            // Removes only the first match, looking in the standard list before the virtual one.
            bool res = StandardColumns.Remove(item);
            if (!res)
                res = VirtualColumns.Remove(item);
            return res;
        }

        #endregion
        public IEnumerator<T> GetEnumerator() {
            return new ColumnCollectionEnumerator<T>(this);
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return new ColumnCollectionEnumerator<T>(this);
        }
    }
}
