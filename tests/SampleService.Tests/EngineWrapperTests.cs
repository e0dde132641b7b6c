/*
 * Checks the engine wrappers directly, and once through the service: transformation of searched
 * values, a cache of records added at run time and searched with the main table, projects with
 * several data sources, the change log, the display form of results and the order of sorted result
 * rows. xUnit builds a new class instance for each test, so the field initializer gives every test
 * a freshly rebuilt sample database and a service with no table loaded. Wrappers live in using
 * blocks, so each is disposed before the next test resets the database.
 */
using System.Data;
using System.Linq;
using System.Threading;
using SampleServiceNamespace;
using Xunit;

namespace SampleService.Tests
{
    public class EngineWrapperTests
    {
        readonly SampleServiceNamespace.SampleService service = Sample.Reset();

        /// <summary>
        /// Reads one named column over every row as strings; a DBNull cell turns into "" through
        /// ToString, which the expected "" for a cached record without a City relies on.
        /// </summary>
        static string[] column(dataladder.Data.ITable2CoordsMapper table, string name) =>
            Enumerable.Range(0, table.RecordCount).Select(row => table.GetData(row, name).ToString()).ToArray();

        [Fact]
        public void TransformationModeTransformsTheSearchedValues()
        {
            // Only the padded last name keeps this from matching, so Marie Johnson (id 4) is found
            // only once the transformation removes the spaces.
            var padded = new[] { "Marie", "  Johnson  " };
            service.Init(Sample.Hash, Sample.Table);
            Assert.Equal("", Sample.Ids(service.GetMatches(Sample.Hash, Sample.Table, padded, 5)));
            service.Unload(Sample.Hash, Sample.Table);

            service.Init(Sample.Hash, Sample.Table, doTransformation: true);

            Assert.Equal("4", Sample.Ids(service.GetMatches(Sample.Hash, Sample.Table, padded, 5)));
        }

        [Fact]
        public void CachedRecordIsFoundWithoutReloading()
        {
            using (var engine = new EngineWrapper(Sample.Table, useCache: true))
            {
                Assert.Equal(0, engine.FindMatches(new[] { "Zoe", "Neil" }, 5).RecordCount);

                engine.AddToCacheTableRecord(new[] { "Zoe", "Neil" });
                // A record given as a DataTable is expected to have its columns placed by name,
                // since City lands in the City column though it comes second here, and the extra
                // Unknown column must not stop the add.
                var record = new DataTable();
                record.Columns.Add("FirstName");
                record.Columns.Add("City");
                record.Columns.Add("Unknown");
                record.Rows.Add("Zoey", "Cork", "x");
                engine.AddToCacheTableRecord(record);

                Assert.Equal(new[] { "Zoe" }, column(engine.FindMatches(new[] { "Zoe", "Neil" }, 5), "FirstName"));
                Assert.Equal(new[] { "Zoe", "Zoey" }, column(engine.GetCachedTable(), "FirstName"));
                // The united table is the eight main rows followed by the cached ones, so rows 8
                // and 9 are Zoe, who has no City, and Zoey from Cork.
                Assert.Equal(new[] { "Boston", "Boston" }, column(engine.GetUnitedTable(), "City").Take(2));
                Assert.Equal(new[] { "", "Cork" }, column(engine.GetUnitedTable(), "City").Skip(8));
                Assert.Equal(8, engine.GetMainTable().RecordCount);
                Assert.True(engine.IsInputDataColumn("City"));
                Assert.False(engine.IsInputDataColumn("Score"));

                engine.AddToCacheTableRecord(new[] { "Zoe", "Neill" });
                Assert.Equal(new[] { "Neil", "Neill" }, column(engine.FindMatches(new[] { "Zoe", "Neil" }, 5), "LastName"));
            }
        }

        [Fact]
        public void SeveralDataSourcesAreAllSearched()
        {
            using (var engine = new EngineWrapperFewDs("customersandclients"))
            {
                var results = engine.FindMatches(new[] { "Mary", "Jonson" }, 5);

                Assert.Equal(new[] { "clients", "customers" }, column(results, "Data Source Name"));
                Assert.Equal(new[] { "Jonson", "Johnson" }, column(results, "LastName"));
            }
        }

        [Fact]
        public void SeveralDataSourcesInLogModeFindChangesMadeAfterLoading()
        {
            using (var engine = new EngineWrapperFewDs(Sample.Table, useLog: true))
            {
                Thread.Sleep(1100); // the log counts changes made after the second of loading
                Sample.Execute("update customers set FirstName = 'Mari', LastName = 'Jonsen' where id = 3");

                Assert.Equal(new[] { "3" }, column(engine.FindMatches(new[] { "Mari", "Jonsen" }, 5), "id"));
            }
        }

        [Fact]
        public void ResultsForDisplayGiveScoreAsTextAndTheDataFields()
        {
            using (var engine = new EngineWrapper(Sample.Table))
            {
                var results = engine.FindMatches(new[] { "Mary", "Jonson" }, 5, withServiceInfo: false);

                Assert.Equal(new[] { "Score", "Data Source Name", "Record", "FirstName", "LastName", "City",
                    "StrongDuplicate", "Duplicate", "id" }, results.GetColumnNames());
                // The score 100 × (1 + 6/7) / 2 = 92.857… is expected as the text " 92.85": a
                // leading space and two decimals, cut rather than rounded; the duplicate counters
                // and id stay long integers.
                Assert.Equal(new object[] { " 92.85", "customers", "3", "Mary", "Johnson", "Chicago", 0L, 0L, 3L },
                    Enumerable.Range(0, results.ColumnCount).Select(col => results.GetData(0, col)));
            }
        }

        [Fact]
        public void ResultRowsSortByMatchingRecordThenBestScore()
        {
            using (var engine = new EngineWrapper(Sample.Table))
            {
                engine.SetThreshold(0.5);
                var results = engine.FindMatches(new[] { "Marie", "Johnson", "Jon", "Smith" }, 5);
                var made = Enumerable.Range(0, results.RecordCount)
                    .Select(row => new SortableResultRow().GetObjectFromRow(results, row, 0)).ToList();
                var rows = made.ToList();

                rows.Sort();

                // Column 7 is expected to hold the searched record a row matched (0 for Marie
                // Johnson, 1 for Jon Smith), so rows group by that record and, within it, the
                // better score leads, putting the exact id 4 before id 3.
                var sorted = rows.Select(row => made.IndexOf(row)).Select(row => results.GetData(row, 7) + ":" + results.GetData(row, "id")).ToArray();
                Assert.Equal(new[] { "0:4", "0:3", "1:2", "1:1" }, sorted);
            }
        }
    }
}
