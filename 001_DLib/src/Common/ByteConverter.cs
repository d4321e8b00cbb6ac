using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DLib.Common
{
    /// <summary>
    /// The on-disk encoding of values: fixed-size types in little-endian order (DateTime as its
    /// 8-byte ticks), String as UTF-8 of any length. An empty array is the stored null.
    /// </summary>
    public static class ByteConverter
    {
        public static byte[] ToByteArray(byte v) { return new byte[] { v }; }
        public static byte[] ToByteArray(short v) { return BitConverter.GetBytes(v); }
        public static byte[] ToByteArray(ushort v) { return BitConverter.GetBytes(v); }
        public static byte[] ToByteArray(int v) { return BitConverter.GetBytes(v); }
        public static byte[] ToByteArray(uint v) { return BitConverter.GetBytes(v); }
        public static byte[] ToByteArray(long v) { return BitConverter.GetBytes(v); }
        public static byte[] ToByteArray(ulong v) { return BitConverter.GetBytes(v); }
        public static byte[] ToByteArray(double v) { return BitConverter.GetBytes(v); }
        public static byte[] ToByteArray(string v) { return Encoding.UTF8.GetBytes(v ?? ""); }
        public static byte[] ToByteArray(DateTime v) { return BitConverter.GetBytes(v.Ticks); }

        public static string ToString(byte[] v) { return v == null ? "" : Encoding.UTF8.GetString(v); }

        public static DateTime ToDateTime(byte[] v)
        {
            return (v == null || v.Length < 8) ? DateTime.MinValue : new DateTime(BitConverter.ToInt64(v, 0));
        }

        public static byte ToByte(byte[] v) { return (v == null || v.Length == 0) ? (byte)0 : v[0]; }

        public static byte[] NullValue() { return new byte[0]; }

        /// <summary>
        /// The fixed size of a type in bytes; 0 for String (variable length).
        /// </summary>
        public static byte GetTypeSize(TypeCode t)
        {
            switch (t)
            {
                case TypeCode.Boolean:
                case TypeCode.Byte:
                case TypeCode.SByte: return 1;
                case TypeCode.Char:
                case TypeCode.Int16:
                case TypeCode.UInt16: return 2;
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Single: return 4;
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Double:
                case TypeCode.DateTime: return 8;
                default: return 0;
            }
        }

        /// <summary>
        /// -1, 0 or 1 as a is before, equal to or after b in the order of type t; strings ignore case.
        /// </summary>
        internal static int CompareTyped(byte[] a, byte[] b, TypeCode t)
        {
            if (TypeUtils.IsInteger(t))
                return TypeUtils.ToInteger(t, a).CompareTo(TypeUtils.ToInteger(t, b));
            if (TypeUtils.IsReal(t))
                return TypeUtils.ToReal(t, a).CompareTo(TypeUtils.ToReal(t, b));
            if (t == TypeCode.DateTime)
                return ToDateTime(a).CompareTo(ToDateTime(b));
            return Math.Sign(string.Compare(ToString(a), ToString(b), StringComparison.InvariantCultureIgnoreCase));
        }

        public static bool LessThan(byte[] a, byte[] b, TypeCode t) { return CompareTyped(a, b, t) < 0; }

        public static bool GreaterThan(byte[] a, byte[] b, TypeCode t) { return CompareTyped(a, b, t) > 0; }

        /// <summary>
        /// The text of value t written as bytes of type t; null when it does not parse.
        /// </summary>
        internal static byte[] FromString(string text, TypeCode t)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            text = text.Trim();
            switch (t)
            {
                case TypeCode.Byte: { byte v; return byte.TryParse(text, NumberStyles.Integer, inv, out v) ? ToByteArray(v) : null; }
                case TypeCode.Int16: { short v; return short.TryParse(text, NumberStyles.Integer, inv, out v) ? ToByteArray(v) : null; }
                case TypeCode.UInt16: { ushort v; return ushort.TryParse(text, NumberStyles.Integer, inv, out v) ? ToByteArray(v) : null; }
                case TypeCode.Int32: { int v; return int.TryParse(text, NumberStyles.Integer, inv, out v) ? ToByteArray(v) : null; }
                case TypeCode.UInt32: { uint v; return uint.TryParse(text, NumberStyles.Integer, inv, out v) ? ToByteArray(v) : null; }
                case TypeCode.Int64: { long v; return long.TryParse(text, NumberStyles.Integer, inv, out v) ? ToByteArray(v) : null; }
                case TypeCode.UInt64: { ulong v; return ulong.TryParse(text, NumberStyles.Integer, inv, out v) ? ToByteArray(v) : null; }
                case TypeCode.Double: { double v; return double.TryParse(text, NumberStyles.Float, inv, out v) ? ToByteArray(v) : null; }
                case TypeCode.DateTime: { DateTime v; return DateTime.TryParse(text, inv, DateTimeStyles.None, out v) ? ToByteArray(v) : null; }
                default: return ToByteArray(text);
            }
        }

        /// <summary>
        /// Splits the text of a separator-joined set and converts each token to type t; tokens
        /// that do not parse are left out.
        /// </summary>
        public static List<byte[]> GetValuesList(byte[] val, TypeCode t, string separator)
        {
            List<byte[]> list = new List<byte[]>();
            foreach (string token in ToString(val).Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                byte[] bytes = FromString(token, t);
                if (bytes != null)
                    list.Add(bytes);
            }
            return list;
        }

        /// <summary>
        /// The number written in the text as bytes of every integer type it fits in.
        /// </summary>
        public static SortedDictionary<TypeCode, byte[]> ConvertToIntegers(byte[] val)
        {
            SortedDictionary<TypeCode, byte[]> result = new SortedDictionary<TypeCode, byte[]>();
            string text = ToString(val);
            foreach (TypeCode t in new TypeCode[] { TypeCode.Byte, TypeCode.Int16, TypeCode.UInt16, TypeCode.Int32,
                TypeCode.UInt32, TypeCode.Int64, TypeCode.UInt64 })
            {
                byte[] bytes = FromString(text, t);
                if (bytes != null)
                    result[t] = bytes;
            }
            return result;
        }
    }

    /// <summary>
    /// Orders encoded values of one type as the type orders them, ascending or descending. Values
    /// that are equal for the type but differ in their bytes keep a fixed order, so distinct keys
    /// never compare equal.
    /// </summary>
    public class ByteTypeComparer : IComparer<byte[]>
    {
        private readonly TypeCode m_type;
        private readonly int m_sign;

        public ByteTypeComparer(TypeCode type, ComparerDirection direction)
        {
            m_type = type;
            m_sign = direction == ComparerDirection.Ascending ? 1 : -1;
        }

        public int Compare(byte[] x, byte[] y)
        {
            int result = ByteConverter.CompareTyped(x, y, m_type);
            if (result == 0)
                result = new ByteArrayComparer().Compare(x, y);
            return m_sign * result;
        }
    }

    public static class TypeUtils
    {
        public static bool IsInteger(TypeCode t)
        {
            return t == TypeCode.Byte || t == TypeCode.SByte || t == TypeCode.Int16 || t == TypeCode.UInt16 ||
                t == TypeCode.Int32 || t == TypeCode.UInt32 || t == TypeCode.Int64 || t == TypeCode.UInt64;
        }

        public static bool IsReal(TypeCode t) { return t == TypeCode.Single || t == TypeCode.Double; }

        public static bool IsIntegerOrString(TypeCode t) { return IsInteger(t) || t == TypeCode.String; }

        public static bool TypeSupported(TypeCode t)
        {
            return IsInteger(t) || IsReal(t) || t == TypeCode.DateTime || t == TypeCode.String;
        }

        /// <summary>
        /// True for the type's own size, any String length, and the stored null (empty).
        /// </summary>
        public static bool CorrectLength(TypeCode t, int length)
        {
            return t == TypeCode.String || length == 0 || length == ByteConverter.GetTypeSize(t);
        }

        /// <summary>
        /// The integer in the bytes, read by their length (1, 2, 4 or 8), signed unless t is unsigned.
        /// </summary>
        public static long ToInteger(TypeCode t, byte[] v)
        {
            bool unsigned = t == TypeCode.Byte || t == TypeCode.UInt16 || t == TypeCode.UInt32 || t == TypeCode.UInt64;
            switch (v == null ? 0 : v.Length)
            {
                case 1: return unsigned ? v[0] : (long)(sbyte)v[0];
                case 2: return unsigned ? BitConverter.ToUInt16(v, 0) : (long)BitConverter.ToInt16(v, 0);
                case 4: return unsigned ? BitConverter.ToUInt32(v, 0) : (long)BitConverter.ToInt32(v, 0);
                case 8: return unsigned ? (long)BitConverter.ToUInt64(v, 0) : BitConverter.ToInt64(v, 0);
                default: return 0;
            }
        }

        /// <summary>
        /// The real number in the bytes; 4 bytes of a Double column read as an integer.
        /// </summary>
        public static double ToReal(TypeCode t, byte[] v)
        {
            if (v == null || v.Length == 0)
                return 0;
            if (v.Length == 8)
                return BitConverter.ToDouble(v, 0);
            if (t == TypeCode.Single && v.Length == 4)
                return BitConverter.ToSingle(v, 0);
            return ToInteger(TypeCode.Int64, v);
        }

        public static selmcrmi.FilteringConfig.FieldType ToCRMIType(TypeCode t, DLib.v2.DColInfo.SubTypeCode subType)
        {
            if (IsInteger(t))
                return selmcrmi.FilteringConfig.FieldType.Integer;
            if (IsReal(t))
                return selmcrmi.FilteringConfig.FieldType.Real;
            if (t == TypeCode.DateTime)
            {
                if (subType == DLib.v2.DColInfo.SubTypeCode.Date)
                    return selmcrmi.FilteringConfig.FieldType.Date;
                if (subType == DLib.v2.DColInfo.SubTypeCode.Time)
                    return selmcrmi.FilteringConfig.FieldType.Time;
                return selmcrmi.FilteringConfig.FieldType.DateTime;
            }
            return selmcrmi.FilteringConfig.FieldType.String;
        }
    }
}
