namespace DLib.v2.Filter
{
    /// <summary>
    /// Holds one bool that stands for every bit, with a length kept beside it; the bitwise
    /// operations act only on that bool.
    /// </summary>
    class CBitArray
    {
        private bool m_value;

        /// <summary>
        /// Represents the number of bits in the bitarray because the keyword Length might be taken already
        /// </summary>
        private long m_size;

        public CBitArray(long length, bool value)
        {
            this.Length = length;

            this.Value = value;
        }

        /// <summary>
        /// Use Bitwisee or on the array with another bitarray
        /// </summary>
        /// <param name="other"></param>
        public void Or(CBitArray other)
        {
            // Only the values are combined; the length of the other array is ignored.
            Value |= other.Value;
        }

        /// <summary>
        /// Use Bitwisee And on the array with another bitarray
        /// </summary>
        /// <param name="other"></param>
        public void And(CBitArray other)
        {
            Value &= other.Value;
        }

        /// <summary>
        /// Use Bitwisee Xor on the array with another bitarray
        /// </summary>
        /// <param name="other"></param>
        public void Xor(CBitArray other)
        {
            Value ^= other.Value;
        }

        /// <summary>
        /// Use bitwise Not on the array
        /// </summary>
        public void Not()
        {
            Value = !this.Value;
        }

        public long Length
        {
            get { return m_size; }
            set { m_size = value; }
        }

        public bool Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

    }
}
