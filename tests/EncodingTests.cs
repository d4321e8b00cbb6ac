/*
 * Tests the engine's value encoding and helpers. Values of each column type must survive a round
 * trip through bytes. The quick string test must decide only what a prefix settles. Bit field
 * counts must stay right as the field changes. Typed comparisons must order values by their
 * meaning, and the query progress tree must report weighted progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DLib.Common;
using DLib.v2;
using DLib.v2.Filter;
using selmcrmi.FilteringConfig;
using Xunit;

namespace Tests
{
    public class EncodingTests
    {
        [Fact]
        public void ValuesOfEachColumnTypeRoundTrip()
        {
            var when = new DateTime(2024, 2, 29, 13, 14, 15);
            Assert.Equal(when, ByteConverter.ToDateTime(ByteConverter.ToByteArray(when)));
            Assert.Equal("ünïcode text", ByteConverter.ToString(ByteConverter.ToByteArray("ünïcode text")));
            Assert.Equal((byte)7, ByteConverter.ToByte(ByteConverter.ToByteArray((byte)7)));
            // Int32 bytes come back as a long, given the type code of the column.
            Assert.Equal(-5L, TypeUtils.ToInteger(TypeCode.Int32, ByteConverter.ToByteArray(-5)));
            Assert.Equal(long.MinValue, TypeUtils.ToInteger(TypeCode.Int64, ByteConverter.ToByteArray(long.MinValue)));
            Assert.Equal(2.5, TypeUtils.ToReal(TypeCode.Double, ByteConverter.ToByteArray(2.5)));
            // The single null value must pass the length check of every column type.
            foreach (TypeCode t in new[] { TypeCode.Byte, TypeCode.Int32, TypeCode.Int64, TypeCode.Double, TypeCode.DateTime, TypeCode.String })
                Assert.True(TypeUtils.CorrectLength(t, ByteConverter.NullValue().Length));
            // A string has no fixed size and reports 0, while a DateTime takes 8 bytes.
            Assert.Equal(0, ByteConverter.GetTypeSize(TypeCode.String));
            Assert.Equal(8, ByteConverter.GetTypeSize(TypeCode.DateTime));
            // the text of an in-set filter and of a search on any column
            List<byte[]> set = ByteConverter.GetValuesList(ByteConverter.ToByteArray("1;22;x;333"), TypeCode.Int32, ";");
            Assert.Equal(new long[] { 1, 22, 333 }, set.Select(b => TypeUtils.ToInteger(TypeCode.Int32, b)));
            SortedDictionary<TypeCode, byte[]> ints = ByteConverter.ConvertToIntegers(ByteConverter.ToByteArray("70000"));
            // 70000 is above the Int16 maximum of 32767, so no Int16 form is offered.
            Assert.False(ints.ContainsKey(TypeCode.Int16));
            Assert.Equal(70000L, TypeUtils.ToInteger(TypeCode.Int32, ints[TypeCode.Int32]));

            // 5000000000 is larger than the uint range, so the DataValue round trip has to keep
            // the full ulong.
            Assert.Equal(5000000000UL, (ulong)(DataValue)5000000000UL);
            var when5ms = new DateTime(2024, 1, 1, 10, 0, 0, 5);
            // The two times differ by 3 ticks (0.3 microseconds) within the same millisecond; they
            // must count as equal and give the same hash.
            DataValue at = when5ms, sameMillisecond = when5ms.AddTicks(3);
            Assert.True(at == sameMillisecond);
            Assert.Equal(at.GetHashCode(), sameMillisecond.GetHashCode());

            // a column added twice to a row keeps one entry, in the stream too
            var row = new DataRow();
            row.AddValue(1L, 0, "a");
            row.AddValue("x", 1, "b");
            // Column 0, named "a", is added a second time; the value 2 must replace 1.
            row.AddValue(2L, 0, "a");
            var stream = new MemoryStream();
            row.Write(new BinaryWriter(stream));
            stream.Position = 0;
            var read = new DataRow();
            read.Read(new BinaryReader(stream));
            Assert.Equal("x", (string)read.GetValue("b"));
            // The value written second can be read back both by column name and by column index.
            Assert.Equal(2L, (long)read.GetValue(0));

            // a full block of ids takes the block's size, with no terminator
            var block = new DLib.BlockData();
            // A block filled to MaxIdCount ids must serialize to exactly BLOCK_SIZE bytes.
            for (uint i = 0; i < block.MaxIdCount; i++)
                block.Ids.Add(i);
            byte[] bytes = block.ToByteArray();
            Assert.Equal((int)DLib.Params.Instance.BLOCK_SIZE, bytes.Length);
            block.FromByteArray(bytes);
            Assert.Equal((int)block.MaxIdCount, block.Ids.Count);
        }

        [Fact]
        public void QuickStringEvaluationDecidesOnlyWhatThePrefixShows()
        {
            // Builds the search pattern of a filter on the "rule name" column from a text and an
            // operator.
            Func<string, FieldOperator, Utils.SearchPatternData> pattern = (text, op) =>
                new Utils.SearchPatternData(new FilterColumnData(false, ByteConverter.ToByteArray(text), op, "rule name"));
            System.Collections.BitArray unused;
            // Against the pattern "m", the first letter of "apple" already settles "less than", so
            // the answer is Yes.
            Assert.Equal(Utils.QuickEvalResult.Yes, Utils.QuickStringEval(pattern("m", FieldOperator.fopLESS), 5, 0, ByteConverter.ToByteArray("apple"), out unused));
            Assert.Equal(Utils.QuickEvalResult.No, Utils.QuickStringEval(pattern("m", FieldOperator.fopLESS), 5, 0, ByteConverter.ToByteArray("zebra"), out unused));
            Assert.Equal(Utils.QuickEvalResult.Yes, Utils.QuickStringEval(pattern("m", FieldOperator.fopGREATER), 5, 0, ByteConverter.ToByteArray("zebra"), out unused));
            // "abc" may go on as "abcz", after "abcd"
            Assert.Equal(Utils.QuickEvalResult.Uncertain, Utils.QuickStringEval(pattern("abcd", FieldOperator.fopLESS), 4, 0, ByteConverter.ToByteArray("abc"), out unused));
            // "ab" may go on as "abcd" or as something else, so LIKE cannot be decided yet.
            Assert.Equal(Utils.QuickEvalResult.Uncertain, Utils.QuickStringEval(pattern("abcd", FieldOperator.fopLIKE), 4, 0, ByteConverter.ToByteArray("ab"), out unused));
            Assert.Equal(Utils.QuickEvalResult.Yes, Utils.QuickStringEval(pattern("ab", FieldOperator.fopLIKE), 2, 0, ByteConverter.ToByteArray("ab"), out unused));
            // An empty in-set pattern matches no value.
            Assert.Equal(Utils.QuickEvalResult.No, Utils.QuickStringEval(pattern("", FieldOperator.fopINSET), 2, 0, ByteConverter.ToByteArray("ab"), out unused));
        }

        [Fact]
        public void BitFieldCountFollowsItsChanges()
        {
            // Trace: 10 clear bits; setting bit 2 makes 1 set; IncreaseSize(5, true) adds 5 set
            // bits. That gives 15 bits with 6 set, so ToSortedSet(false) returns the 9 clear ones.
            var bits = new BitField(10, false);
            bits.Set(2, true);
            bits.Or(new BitField(10, false));      // forgets the count
            bits.IncreaseSize(5, true);
            Assert.Equal(6, bits.Count);
            Assert.Equal(9, bits.ToSortedSet(false).Count);
            // Listing the clear bits must not change the count.
            Assert.Equal(6, bits.Count);

            var loaded = new BitFieldEx(4, true);
            // The bit field was built with true, but a failed load must leave its count at 0.
            Assert.False(loaded.LoadFromFile(TestUtil.NewFolder() + "no such bitfield"));
            Assert.Equal(0, loaded.Count);
        }

        [Fact]
        public void TypedComparisonsOrderValuesAsTheirType()
        {
            // The values cross sign and byte-width boundaries. For strings, an ordinal comparison
            // would put "Banana" first ('B' is 66, 'a' is 97), so the expected order only holds if
            // case is ignored.
            var cases = new (TypeCode type, byte[][] ordered)[]
            {
                (TypeCode.Int32, new[] { ByteConverter.ToByteArray(-300), ByteConverter.ToByteArray(-1), ByteConverter.ToByteArray(2), ByteConverter.ToByteArray(256) }),
                (TypeCode.Int64, new[] { ByteConverter.ToByteArray(-70000000000L), ByteConverter.ToByteArray(0L), ByteConverter.ToByteArray(255L), ByteConverter.ToByteArray(4294967296L) }),
                (TypeCode.DateTime, new[] { ByteConverter.ToByteArray(new DateTime(1999, 12, 31)), ByteConverter.ToByteArray(new DateTime(2000, 1, 1)), ByteConverter.ToByteArray(new DateTime(2024, 5, 1)) }),
                (TypeCode.String, new[] { ByteConverter.ToByteArray("apple"), ByteConverter.ToByteArray("Banana"), ByteConverter.ToByteArray("cherry") }),
            };
            foreach (var (type, ordered) in cases)
            {
                for (int i = 0; i + 1 < ordered.Length; i++)
                {
                    Assert.True(ByteConverter.LessThan(ordered[i], ordered[i + 1], type));
                    Assert.True(ByteConverter.GreaterThan(ordered[i + 1], ordered[i], type));
                    Assert.False(ByteConverter.LessThan(ordered[i + 1], ordered[i], type));
                }
                var shuffled = ordered.Reverse().ToList();
                // The values go in reversed order; the ascending comparer must restore the
                // original order, and the descending comparer must reverse it.
                Assert.Equal(ordered, new SortedList<byte[], int>(shuffled.ToDictionary(b => b, b => 0), new ByteTypeComparer(type, ComparerDirection.Ascending)).Keys);
                Assert.Equal(ordered.Reverse(), new SortedList<byte[], int>(shuffled.ToDictionary(b => b, b => 0), new ByteTypeComparer(type, ComparerDirection.Descending)).Keys);
            }
        }

        [Fact]
        public void ProgressTreeReportsWeightedProgress()
        {
            // The root has weight 1 and two sub-operations of weights 3 and 1. The child created
            // with the root as parent becomes the third sub-operation, with weight 1.
            var root = new DQueryProgressNode(DQueryOperationType.QueryRoot, 1);
            root.AddSubOperations(new List<DQueryOperationType> { DQueryOperationType.FilterEvaluation, DQueryOperationType.SortOperation },
                new List<int> { 3, 1 });
            var child = new DQueryProgressNode(DQueryOperationType.CacheFileSaving, 1, root);
            Assert.Equal(3, root.m_subOperations.Count);
            root.m_subOperations[0].SetProgress(0.5, "");
            child.Stop();
            // (3 × 0.5 + 1 × 0 + 1 × 1.0) / 5 = 0.5: each sub-operation counts by its weight, and
            // the stopped child counts as done.
            Assert.Equal((3 * 0.5 + 1 * 0 + 1 * 1.0) / 5, root.GetProgress(), 6);
            // A filter count added to a sub-operation must show up in the root's summary.
            root.m_subOperations[0].IncrementFilterTotalCount(4);
            Assert.Equal(4, root.operationsSummaryData.m_filterConditionsTotalCount);
            root.Stop();
            // Stopping the root reports full progress, whatever state its sub-operations are in.
            Assert.Equal(1.0, root.GetProgress());
        }
    }
}
