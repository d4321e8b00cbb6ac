/*
 * Wraps one scalar of four kinds (64-bit integer, double, string or DateTime), with a flag per
 * kind; each public constructor sets exactly one flag. Implicit conversions build values from the
 * primitive types and read them back, and the comparison operators and GetHashCode dispatch on the
 * kind. Write and Read store a value as an Int32 type code followed by its payload, and FromReader
 * rebuilds a value from that stream.
 */
using System;
using DLib.v2.Storage;
using System.IO;

namespace DLib.v2
{
    [Serializable]
    public class DataValue
    {
        /// <summary>
        /// Leaves every kind flag false; Clone and FromReader use it and fill the fields
        /// afterwards.
        /// </summary>
        private DataValue() { }

        private long m_integerVal;
        private bool m_isInteger;

        private double m_realVal;
        private bool m_isReal;

        private string m_stringVal;
        private bool m_isString;

        private DateTime m_dateTimeVal;
        private bool m_isDateTime;

        public DataValue Clone()
        {
            return new DataValue
            {
                m_dateTimeVal = m_dateTimeVal,
                m_integerVal = m_integerVal,
                m_isDateTime = m_isDateTime,
                m_isInteger = m_isInteger,
                m_isReal = m_isReal,
                m_isString = m_isString,
                m_realVal = m_realVal,
                m_stringVal = m_stringVal
            };
        }

        public override string ToString()
        {
            // Kinds are tested in the order integer, string, DateTime, real; a value with no flag
            // set prints as an empty string.
            if (IsInteger)
            {
                return m_integerVal.ToString();
            }
            else if (IsString)
            {
                return m_stringVal;
            }
            else if (IsDateTime)
            {
                return m_dateTimeVal.ToString();
            }
            else if (IsReal)
            {
                return m_realVal.ToString();
            }
            else return "";
        }


        public DataValue(long integerVal)
        {
            m_integerVal = integerVal;
            m_isInteger = true;
        }

        public DataValue(double realVal)
        {
            m_realVal = realVal;
            m_isReal = true;
        }

        public DataValue(String stringVal)
        {
            m_stringVal = stringVal;
            m_isString = true;
        }

        public DataValue(DateTime dateTimeVal)
        {
            m_dateTimeVal = dateTimeVal;
            m_isDateTime = true;
        }

        /// <summary>
        /// These conversions read the matching field without checking the kind flag, so converting
        /// a string value to Int32 yields the field's default of 0. Integer kinds narrower than
        /// long are cast down from the stored long.
        /// </summary>
        public static implicit operator byte(DataValue val) { return (byte)val.m_integerVal; }
        public static implicit operator DataValue(byte val) { return new DataValue((long)val); }

        public static implicit operator Int16(DataValue val) { return (short)val.m_integerVal; }
        public static implicit operator DataValue(Int16 val) { return new DataValue((long)val); }

        public static implicit operator UInt16(DataValue val) { return (ushort)val.m_integerVal; }
        public static implicit operator DataValue(UInt16 val) { return new DataValue((long)val); }

        public static implicit operator Int32(DataValue val) { return (int)val.m_integerVal; }
        public static implicit operator DataValue(Int32 val) { return new DataValue((long)val); }

        public static implicit operator UInt32(DataValue val) { return (uint)val.m_integerVal; }
        public static implicit operator DataValue(UInt32 val) { return new DataValue((long)val); }

        public static implicit operator Int64(DataValue val) { return val.m_integerVal; }
        public static implicit operator DataValue(Int64 val) { return new DataValue(val); }

        /// <summary>
        /// Unsigned 64-bit values are stored as real, so numbers above long.MaxValue keep their
        /// magnitude. Converting back reads the real field when IsReal and the integer field
        /// otherwise, so new DataValue(5L) still converts to 5UL.
        /// </summary>
        public static implicit operator UInt64(DataValue val) { return val.IsReal ? (ulong)val.m_realVal : (ulong)val.m_integerVal; }
        public static implicit operator DataValue(UInt64 val) { return new DataValue((double)val); }

        public static implicit operator Double(DataValue val) { return val.m_realVal; }
        public static implicit operator DataValue(Double val) { return new DataValue(val); }

        public static implicit operator String(DataValue val) { return val.m_stringVal; }
        public static implicit operator DataValue(String val) { return new DataValue(val); }

        public static implicit operator DateTime(DataValue val) { return val.m_dateTimeVal; }
        public static implicit operator DataValue(DateTime time) { return new DataValue(time); }

        public static bool operator !=(DataValue v1, DataValue v2) { return !(v1 == v2); }

        public static bool operator ==(DataValue v1, DataValue v2)
        {
            // Casting to object makes these null tests use reference comparison instead of
            // recursing into this operator.
            object e1 = v1;
            object e2 = v2;
            if (e1 == null && e2 == null) return true;
            if (e1 == null || e2 == null) return false;
            // Only v1's kind picks the field compared, so v2 is read in that same field whatever
            // its own kind.
            if (v1.IsInteger)
            {
                return (v1.m_integerVal == v2.m_integerVal);
            }
            else if (v1.IsDateTime)
            {
                // Components are compared down to the millisecond, so two times that differ only
                // in sub-millisecond ticks or in Kind are equal.
                return (v1.m_dateTimeVal.Millisecond == v2.m_dateTimeVal.Millisecond &&
                        v1.m_dateTimeVal.Second == v2.m_dateTimeVal.Second &&
                        v1.m_dateTimeVal.Minute == v2.m_dateTimeVal.Minute &&
                        v1.m_dateTimeVal.Hour == v2.m_dateTimeVal.Hour &&
                        v1.m_dateTimeVal.Day == v2.m_dateTimeVal.Day &&
                        v1.m_dateTimeVal.Month == v2.m_dateTimeVal.Month &&
                        v1.m_dateTimeVal.Year == v2.m_dateTimeVal.Year);
            }
            else if (v1.IsReal)
            {
                return (v1.m_realVal == v2.m_realVal);
            }
            else if (v1.IsString)
            {
                // String equality here means the culture-sensitive CompareTo returning zero, not
                // ordinal equality.
                return v1.m_stringVal.CompareTo(v2.m_stringVal) == 0;
            }
            return false;
        }

        public static bool operator <(DataValue v1, DataValue v2)
        {
            // Like ==, the operators < and > choose the field by v1's kind and return false when
            // v1 has no kind; DateTime ordering here uses full tick precision through CompareTo.
            if (v1.IsInteger)
            {
                return (v1.m_integerVal < v2.m_integerVal);
            }
            else if (v1.IsDateTime)
            {
                return (v1.m_dateTimeVal.CompareTo(v2.m_dateTimeVal) < 0);
            }
            else if (v1.IsReal)
            {
                return (v1.m_realVal < v2.m_realVal);
            }
            else if (v1.IsString)
            {
                return v1.m_stringVal.CompareTo(v2.m_stringVal) < 0;
            }
            return false;
        }
        public static bool operator >(DataValue v1, DataValue v2)
        {
            if (v1.IsInteger)
            {
                return (v1.m_integerVal > v2.m_integerVal);
            }
            else if (v1.IsDateTime)
            {
                return (v1.m_dateTimeVal.CompareTo(v2.m_dateTimeVal) > 0);
            }
            else if (v1.IsReal)
            {
                return (v1.m_realVal > v2.m_realVal);
            }
            else if (v1.IsString)
            {
                return v1.m_stringVal.CompareTo(v2.m_stringVal) > 0;
            }
            return false;
        }
        public override bool Equals(Object obj)
        {
            // An obj that is not a DataValue makes the cast throw InvalidCastException; a null obj
            // passes the cast and compares unequal to this instance.
            return (this == (DataValue)obj);
        }
        public override int GetHashCode()
        {
            if (IsString)
            {
                return m_stringVal.GetHashCode();
            }
            else if (IsInteger)
            {
                return m_integerVal.GetHashCode();
            }
            else if (IsDateTime)
            {
                // whole milliseconds, as == compares them
                return (m_dateTimeVal.Ticks / TimeSpan.TicksPerMillisecond).GetHashCode();
            }
            else if (IsReal)
            {
                return m_realVal.GetHashCode();
            }
            // Reached only when no kind flag is set, and falls back to the reference-based hash.
            return base.GetHashCode();
        }

        public void Write(BinaryWriter writer)
        {
            // Every constructor and Read leave at most one kind flag set, so one tag-and-payload
            // pair is written; a value with no flag writes nothing.
            if (m_isDateTime)
            {
                writer.Write((int)TypeCode.DateTime);
                // ToBinary keeps the DateTime Kind along with the ticks, and FromBinary in Read
                // restores both.
                writer.Write(m_dateTimeVal.ToBinary());
            }
            if (m_isInteger)
            {
                writer.Write((int)TypeCode.Int64);
                writer.Write(m_integerVal);
            }
            if (m_isReal)
            {
                writer.Write((int)TypeCode.Double);
                writer.Write(m_realVal);
            }
            if (m_isString)
            {
                writer.Write((int)TypeCode.String);
                // BinaryWriter prefixes the string with its length, which ReadString uses to read
                // it back.
                writer.Write(m_stringVal);
            }
        }

        public void Read(BinaryReader reader)
        {
            // Flags are cleared first so reading into a reused instance leaves only the kind just
            // read. An unknown type code leaves all flags false and consumes no payload.
            m_isDateTime = m_isInteger = m_isReal = m_isString = false;
            TypeCode ctype = (TypeCode)reader.ReadInt32();
            switch (ctype)
            {
                case TypeCode.DateTime:
                    m_isDateTime = true;
                    m_dateTimeVal = DateTime.FromBinary(reader.ReadInt64());
                    break;
                case TypeCode.Int64:
                    m_isInteger = true;
                    m_integerVal = reader.ReadInt64();
                    break;
                case TypeCode.String:
                    m_isString = true;
                    m_stringVal = reader.ReadString();
                    break;
                case TypeCode.Double:
                    m_isReal = true;
                    m_realVal = reader.ReadDouble();
                    break;
            }
        }

        public static DataValue FromReader(BinaryReader reader)
        {
            DataValue val = new DataValue();
            val.Read(reader);
            return val;
        }

        /// <summary>
        /// Stored apart from the kind flags and not written by Write.
        /// </summary>
        public bool IsEmpty { get; set; }

        public bool IsInteger { get { return m_isInteger; } }
        public bool IsReal { get { return m_isReal; } }
        public bool IsString { get { return m_isString; } }
        public bool IsDateTime { get { return m_isDateTime; } }
    }

}
