/*
 * Runs filter queries against a table of 40 rows from EngineTests.MakeRows, rebuilt in a fresh
 * folder for every test and closed in Dispose. Run builds a DQuery from filter lines and an
 * optional sorter, registers it with AddQuery, runs it and returns its id; Count then reads the
 * number of results. Expected counts follow from MakeRows for i = 0 to 39: importance i % 3 gives
 * 14, 13 and 13 rows, rule name i % 5 gives 8 per name, and type i % 2 gives 20 per value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DLib.Common;
using DLib.v2;
using DLib.v2.Filter;
using selmcrmi.FilteringConfig;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Queries on a table filled through DTable.Insert: "importance" (standard Int32), "rule name"
    /// (standard String), "session id" (flat Int64), "internal hash" (flat String), "type"
    /// (dynamic Int32).
    /// </summary>
    public class QueryTests : IDisposable
    {
        private const int ROWS = 40;
        private readonly string m_dir = TestUtil.NewFolder();
        private DTable m_table;

        public QueryTests()
        {
            m_table = DBMgr.GetDatabase(m_dir, "query").GetTable("events");
            Assert.True(m_table.Insert(EngineTests.MakeRows(m_table, ROWS)));
        }

        public void Dispose()
        {
            DBMgr.ShutdownAllDBases();
        }

        /// <summary>
        /// Builds a filter line with AND link, no negation and String field type unless told
        /// otherwise, so callers name only what differs.
        /// </summary>
        internal static FilterLine Line(string field, FieldOperator op, string value, bool negate = false,
            LineLinkOperator link = LineLinkOperator.AND, FieldType type = FieldType.String)
        {
            return new FilterLine { FieldName = field, FieldOperator = op, StringValue = value, NegateResult = negate, LineLinkOperator = link, FieldType = type };
        }

        private string Run(List<FilterLine> lines, DSorter sorter = null)
        {
            var query = new DQuery(m_table, lines, sorter);
            int error;
            string message;
            // AddQuery reports failure through error, which must be 0 before the query is run.
            string id = m_table.AddQuery(query, out error, out message);
            Assert.Equal(0, error);
            m_table.RunQuery(id, true);
            return id;
        }

        private long Count(params FilterLine[] lines)
        {
            return m_table.GetResultsCountForQuery(Run(lines.ToList()));
        }

        private static int EventId(DRow r) { return BitConverter.ToInt32(r.GetValue("event id"), 0); }

        [Fact]
        public void TreesAreBuiltFromFilterLines()
        {
            int error;
            // The lines read as importance = 1 OR (rule name MATCH "rule 2*" AND type NOT IN {1,
            // 0}); the brackets are set on the lines after they are built.
            var lines = new List<FilterLine>
            {
                Line("importance", FieldOperator.EQUALS, "1", link: LineLinkOperator.OR),
                Line("rule name", FieldOperator.MATCH, "rule 2*", link: LineLinkOperator.AND),
                Line("type", FieldOperator.IS_IN_SET, null, negate: true),
            };
            lines[1].OpenedBracketsCount = 1;
            lines[2].ClosedBracketsCount = 1;
            lines[2].ListValue = new List<string> { "1", "0" };
            FilterExpressionTree tree = Filtering.FilterApi.ExpressionTreeFromLines(lines, m_table, out error);
            Assert.Equal(0, error);
            // The root is the OR with two parts, and the second part is the bracketed AND.
            Assert.Equal(LineLinkOperator.OR, tree.m_expressionType);
            Assert.Equal(2, tree.m_subExpressions.Count);
            Assert.Equal(LineLinkOperator.AND, tree.m_subExpressions[1].m_expressionType);
            Assert.Equal(1, tree.m_filterLines[1].OpenedBracketsCount);     // the lines of the whole filter keep its brackets

            // An OCCURED line with no interval set still builds a tree without error.
            tree = Filtering.FilterApi.ExpressionTreeFromLines(new List<FilterLine> { Line("date", FieldOperator.OCCURED, null) }, m_table, out error);
            Assert.Equal(0, error);
            Assert.NotNull(tree);
            // A value that does not parse for the Int32 column fails with error -12 and gives no
            // tree.
            tree = Filtering.FilterApi.ExpressionTreeFromLines(new List<FilterLine> { Line("importance", FieldOperator.EQUALS, "not a number") }, m_table, out error);
            Assert.Equal(-12, error);
            Assert.Null(tree);
        }

        [Fact]
        public void RowEvaluatorAgreesWithTheQuery()
        {
            // importance = 2 AND hash not containing "-1"; the evaluator must match the same rows
            // that the query counts.
            var lines = new List<FilterLine> { Line("importance", FieldOperator.EQUALS, "2", type: FieldType.Integer),
                Line("internal hash", FieldOperator.Contains, "-1", negate: true) };
            Filtering.FilterEvaluator evaluator = Filtering.FilterApi.InitFilterEvaluator(lines, m_table);
            List<DRow> all = m_table.GetRows(0, ROWS - 1);
            int matching = all.Count(r => evaluator.IsMatch(r.GetDataRowForEval()));
            Assert.Equal(Count(lines.ToArray()), matching);
            Assert.Equal(10, matching);      // importance 2: 13 rows, less hash-11, hash-14 and hash-17

            var set = Line("importance", FieldOperator.IS_IN_SET, null);
            set.ListValue = new List<string> { "0", "2" };
            evaluator = Filtering.FilterApi.InitFilterEvaluator(new List<FilterLine> { set }, m_table);
            // Importance 0 or 2 gives 14 + 13 = 27 rows.
            Assert.Equal(27, all.Count(r => evaluator.IsMatch(r.GetDataRowForEval())));
            // A field name of "*" searches every column, and the evaluator must agree with the
            // query count.
            var anyColumn = Line("*", FieldOperator.IS_IN_SET, null);
            anyColumn.ListValue = new List<string> { "rule 1" };
            evaluator = Filtering.FilterApi.InitFilterEvaluator(new List<FilterLine> { anyColumn }, m_table);
            Assert.Equal(Count(anyColumn), all.Count(r => evaluator.IsMatch(r.GetDataRowForEval())));
            evaluator = Filtering.FilterApi.InitFilterEvaluator(new List<FilterLine> { Line("*", FieldOperator.EQUALS, "4601") }, m_table);
            Assert.Equal(1, all.Count(r => evaluator.IsMatch(r.GetDataRowForEval())));     // in the integer column event id
        }

        [Fact]
        public void CountsForEachOperatorOnIndexedAndFlatColumns()
        {
            // Importance 0 holds i = 0, 3, ..., 39, which is 14 rows; negated, it gives the other
            // 26.
            Assert.Equal(14, Count(Line("importance", FieldOperator.EQUALS, "0")));
            Assert.Equal(26, Count(Line("importance", FieldOperator.EQUALS, "0", negate: true)));
            // MATCH and EQUALS are expected to ignore case: "RULE 3" finds the 8 rows of rule 3,
            // and "HASH-7" finds the one row hash-7.
            Assert.Equal(8, Count(Line("rule name", FieldOperator.MATCH, "RULE 3")));
            // rule 1 OR rule 2 gives 8 + 8 = 16.
            Assert.Equal(16, Count(Line("rule name", FieldOperator.Contains, "e 1", link: LineLinkOperator.OR),
                Line("rule name", FieldOperator.Contains, "e 2")));
            // Session ids are i * 1000. Below 10000 are i = 0 to 9 (10 rows) and above are i = 11
            // to 39 (29 rows); the row equal to 10000 is in neither.
            Assert.Equal(10, Count(Line("session id", FieldOperator.LESS_THAN, "10000")));
            Assert.Equal(29, Count(Line("session id", FieldOperator.GREATER_THAN, "10000")));
            // hash-1 and hash-10 to hash-19 contain "-1", which is 11 rows.
            Assert.Equal(11, Count(Line("internal hash", FieldOperator.Contains, "-1")));
            Assert.Equal(1, Count(Line("internal hash", FieldOperator.EQUALS, "HASH-7")));
            Assert.Equal(ROWS - 1, Count(Line("internal hash", FieldOperator.EQUALS, "hash-7", negate: true)));
            // 4699 is past the last event id, 4639, so only 2 match; a duplicate in the set does
            // not count its row twice.
            var set = Line("event id", FieldOperator.IS_IN_SET, null);
            set.ListValue = new List<string> { "4601", "4605", "4699" };
            Assert.Equal(2, Count(set));
            set.ListValue = new List<string> { "4600", "4601", "4602", "4601" };
            Assert.Equal(3, Count(set));
            Assert.Equal(20, Count(Line("type", FieldOperator.EQUALS, "1")));
            var occured = Line("date", FieldOperator.OCCURED, null);       // dates of 2024
            // NOW is expected to take all 40 rows, and LAST_WEEK none of them.
            occured.IntervalValue = TimeInterval.NOW;
            Assert.Equal(ROWS, Count(occured));
            occured.IntervalValue = TimeInterval.LAST_WEEK;
            Assert.Equal(0, Count(occured));
            // last month starts after the last day of the month before it
            List<DRow> rows = EngineTests.MakeRows(m_table, 2, ROWS);
            // Row 40 gets the day before the first of last month and row 41 the first of last
            // month at noon, and only row 41 is in LAST_MONTH. If the current month is March, 31
            // January is out and 1 February counts.
            var firstOfMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 12, 0, 0);
            rows[0].SetValue("date", firstOfMonth.AddMonths(-1).AddDays(-1));
            rows[1].SetValue("date", firstOfMonth.AddMonths(-1));
            Assert.True(m_table.Insert(rows));
            occured.IntervalValue = TimeInterval.LAST_MONTH;
            Assert.Equal(1, Count(occured));

            // A second query with the same filter returns the same id, so an equal query is
            // reused.
            string first = Run(new List<FilterLine> { Line("importance", FieldOperator.EQUALS, "1") });
            Assert.Equal(first, Run(new List<FilterLine> { Line("importance", FieldOperator.EQUALS, "1") }));
        }

        [Fact]
        public void CountsThroughTheIndexAreKeptByRebuildIndex()
        {
            // RebuildIndex must not change the count that the index gives for the standard String
            // column.
            long before = Count(Line("rule name", FieldOperator.EQUALS, "rule 1"));
            m_table.RebuildIndex();
            Assert.Equal(before, Count(Line("rule name", FieldOperator.EQUALS, "rule 1")));
        }

        [Fact]
        public void PagesComeInOrder()
        {
            // A null filter list takes every row, and sorting by event id descending puts 4639
            // first.
            string byEventDesc = Run(null, new DSorter(m_table, ComparerDirection.Descending, "event id"));
            Assert.Equal(ROWS, m_table.GetResultsCountForQuery(byEventDesc));
            // The position pair is inclusive: 0 to 2 gives three rows, and 38 to 40 gives only the
            // last two because position 40 does not exist.
            Assert.Equal(new[] { 4639, 4638, 4637 }, m_table.GetResultsForQuery(byEventDesc, 0, 2).Select(EventId));
            Assert.Equal(new[] { 4601, 4600 }, m_table.GetResultsForQuery(byEventDesc, 38, 40).Select(EventId));

            string filteredAsc = Run(new List<FilterLine> { Line("importance", FieldOperator.EQUALS, "0") },
                new DSorter(m_table, ComparerDirection.Ascending, "event id"));
            Assert.Equal(14, m_table.GetResultsCountForQuery(filteredAsc));
            // Importance 0 rows in ascending order are 4600, 4603 and so on. Positions 12 and 13
            // are i = 36 and 39, so the range 12 to 19 stops at those two.
            Assert.Equal(new[] { 4600, 4603, 4606, 4609, 4612 }, m_table.GetResultsForQuery(filteredAsc, 0, 4).Select(EventId));
            Assert.Equal(new[] { 4636, 4639 }, m_table.GetResultsForQuery(filteredAsc, 12, 19).Select(EventId));

            string filtered = Run(new List<FilterLine> { Line("rule name", FieldOperator.EQUALS, "rule 4") });
            // Rule 4 holds 8 rows, so positions 5 to 10 give the 3 at positions 5, 6 and 7.
            Assert.Equal(8, m_table.GetResultsForQuery(filtered, 0, 7).Count);
            Assert.Equal(3, m_table.GetResultsForQuery(filtered, 5, 10).Count);

            string full = Run(null);
            Assert.Equal(ROWS, m_table.GetResultsCountForQuery(full));
            Assert.Equal(10, m_table.GetResultsForQuery(full, 30, 39).Count);
        }

        [Fact]
        public void QueriesAreRemovedStoppedAndTheirRowsDeleted()
        {
            string id = Run(new List<FilterLine> { Line("importance", FieldOperator.EQUALS, "1") });
            DQueryProgressOperationSummary summary;
            // After Run the query reports full progress, 1.0.
            m_table.GetOperationsSummary(id, out summary);
            Assert.Equal(1.0, summary.m_overallProgress);

            // DeleteData returns 0 on success and removes the 13 rows the query found, leaving 27
            // rows and none of importance 1.
            Assert.Equal(0, m_table.DeleteData(id));
            Assert.Equal(ROWS - 13, Count(Line("rule name", FieldOperator.MATCH, "*")));
            Assert.Equal(0, Count(Line("importance", FieldOperator.EQUALS, "1")));

            string other = Run(new List<FilterLine> { Line("importance", FieldOperator.EQUALS, "2") });
            m_table.StopQuery(other);        // a finished query is not stopped: it keeps its rows
            Assert.Equal(13, m_table.GetResultsCountForQuery(other));
            // A removed query gives a negative count, and DeleteData with an unknown id gives a
            // positive result.
            m_table.RemoveQuery(other);
            Assert.True(m_table.GetResultsCountForQuery(other) < 0);
            Assert.True(m_table.DeleteData("no such query") > 0);
        }

        [Fact]
        public void ValuesAddedAfterANegatedSearchReadBackAfterARestart()
        {
            // Negated equality on the dynamic column finds the 20 rows of type 0 before any new
            // values are added.
            Assert.Equal(20, Count(Line("type", FieldOperator.EQUALS, "1", negate: true)));   // dynamic column
            List<DRow> rows = EngineTests.MakeRows(m_table, 1, ROWS);
            // Type 7, and type 8 after the restart, are values the column has not held before, and
            // both must read back.
            rows[0].SetValue("type", 7);
            Assert.True(m_table.Insert(rows));
            DBMgr.ShutdownAllDBases();
            m_table = DBMgr.GetDatabase(m_dir, "query").GetTable("events");
            rows = EngineTests.MakeRows(m_table, 1, ROWS + 1);
            rows[0].SetValue("type", 8);
            Assert.True(m_table.Insert(rows));
            Assert.Equal(new[] { 7, 8 }, m_table.GetRows(ROWS, ROWS + 1).Select(r => BitConverter.ToInt32(r.GetValue("type"), 0)).OrderBy(x => x));
        }

        [Fact]
        public void CachedQueriesFollowNewRowsAndSurviveARestart()
        {
            // a filter over two columns: its results are kept in the cache files
            var lines = new List<FilterLine> { Line("rule name", FieldOperator.EQUALS, "rule 1"), Line("type", FieldOperator.EQUALS, "1") };
            // rule 1 and type 1 together need i % 10 = 1, that is i = 1, 11, 21 and 31, so 4 rows.
            string id = Run(lines);
            Assert.Equal(4, m_table.GetResultsCountForQuery(id));
            // Rows 40 to 49 add i = 41. Running the same lines returns the existing id, which now
            // has 5 results.
            Assert.True(m_table.Insert(EngineTests.MakeRows(m_table, 10, ROWS)));
            Assert.Equal(id, Run(lines));
            Assert.Equal(5, m_table.GetResultsCountForQuery(id));

            DBMgr.ShutdownAllDBases();
            m_table = DBMgr.GetDatabase(m_dir, "query").GetTable("events");
            // After the restart the same lines map to the same id, and the 5 results with event
            // ids 4601 to 4641 come back.
            Assert.Equal(id, Run(lines));
            Assert.Equal(5, m_table.GetResultsCountForQuery(id));
            Assert.Equal(new[] { 4601, 4611, 4621, 4631, 4641 }, m_table.GetResultsForQuery(id, 0, 4).Select(EventId).OrderBy(x => x));
        }
    }
}
