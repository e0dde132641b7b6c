/*
 * Checks searches through the service against the sample customers table: loading and unloading by
 * hash, the layout and scores of GetMatches' answer, thresholds, exact criteria, empty values,
 * several searched records in one call and the row cap. The answer is a flat string array of the
 * column count, the column names, then the values row by row, which Sample.Rows and Sample.Ids
 * take apart. Two tests write variant project files beside the sample project and search them
 * through EngineWrapper.
 */
using System.IO;
using System.Linq;
using SampleServiceNamespace;
using Xunit;

namespace SampleService.Tests
{
    public class MatchingTests
    {
        readonly SampleServiceNamespace.SampleService service = Sample.Reset();

        string[] find(params string[] values) => service.GetMatches(Sample.Hash, Sample.Table, values, 5);

        /// <summary>
        /// Sets the high threshold to 100 and the low one, in percent, to the given level, and
        /// fails the test if the service refuses.
        /// </summary>
        void changeLevel(int low) => Assert.True(service.ChangeThresholds(Sample.Hash, Sample.Table, 100, low, out _));

        [Fact]
        public void InitLoadsAndUnloadUnloadsTheTable()
        {
            Assert.False(service.Init("wrong", Sample.Table));
            Assert.False(service.IsRunning(Sample.Hash, Sample.Table));

            Assert.True(service.Init(Sample.Hash, Sample.Table));
            Assert.True(service.IsRunning(Sample.Hash, Sample.Table));
            Assert.False(service.IsRunning("wrong", Sample.Table));
            Assert.False(service.Unload("wrong", Sample.Table));

            Assert.True(service.Unload(Sample.Hash, Sample.Table));
            Assert.False(service.IsRunning(Sample.Hash, Sample.Table));

            Assert.False(service.Init(PortableHash.GetHash("orders"), "orders")); // no such project
            Assert.False(service.IsRunning(PortableHash.GetHash("orders"), "orders"));
        }

        [Fact]
        public void MisspeltNameFindsItsRecordWithScore()
        {
            service.Init(Sample.Hash, Sample.Table);

            Assert.Equal(new[] { "FirstName", "LastName" }, service.GetMatchingFields(Sample.Hash, Sample.Table));
            var matches = find("Mary", "Jonson");

            // The first element, 11, is the column count, followed by the eleven column names.
            Assert.Equal(new[] { "11", "Group ID", "Data Source Index", "Record Index", "Matching Record", "Score",
                "FirstName", "LastName", "City", "StrongDuplicate", "Duplicate", "id" }, matches.Take(12));
            // FirstName matches exactly (1) and Jonson against Johnson scores 6/7, one letter
            // short of seven, so the expected score is 100 × (1 + 6/7) / 2 ≈ 92.86; Record Index
            // is 2 for the record with id 3.
            Assert.Equal(new[] { "1", "0", "2", "0", (100 * (1 + 6 / 7.0) / 2).ToString(), "Mary", "Johnson", "Chicago", "0", "0", "3" },
                Sample.Rows(matches).Single());
            Assert.Equal(new[] { "error" }, service.GetMatches("wrong", Sample.Table, new[] { "Mary", "Jonson" }, 5));
        }

        [Fact]
        public void LowerThresholdFindsMore()
        {
            service.Init(Sample.Hash, Sample.Table);
            Assert.Equal("3", Sample.Ids(find("Mary", "Jonson")));

            changeLevel(50);

            Assert.Equal("3,4", Sample.Ids(find("Mary", "Jonson")));
            Assert.False(service.ChangeThresholds("wrong", Sample.Table, 100, 50, out _));
        }

        [Fact]
        public void ExactCriterionWantsEqualValues()
        {
            File.WriteAllText(Path.Combine("Projects", "exactnames.dmeproj"),
                File.ReadAllText(Path.Combine("Projects", "customers.dmeproj")).Replace("Fuzzy=\"true\"", "Fuzzy=\"false\""));
            using (var engine = new EngineWrapper("exactnames"))
            {
                Assert.Equal(0, engine.FindMatches(new[] { "Mary", "Jonson" }, 5).RecordCount);
                Assert.Equal(1, engine.FindMatches(new[] { "Mary", "Johnson" }, 5).RecordCount);
            }
        }

        [Fact]
        public void LevelIsTheLowestSimilarityThatMatches()
        {
            service.Init(Sample.Hash, Sample.Table);

            changeLevel(75); // Mart ~ Mary: 1 - 1/4
            Assert.Equal("3", Sample.Ids(find("Mart", "Johnson")));
            changeLevel(76);
            // At 76 nothing matches although the average of 75 and 100 is 87.5, so the level is
            // tested against each field's similarity, not against the overall score.
            Assert.Equal("", Sample.Ids(find("Mart", "Johnson")));
        }

        [Fact]
        public void EmptyValueNeverMatches()
        {
            service.Init(Sample.Hash, Sample.Table);
            changeLevel(0);

            // Even at level 0 an empty first name gives no row.
            Assert.Equal("", Sample.Ids(find("", "Johnson")));
        }

        [Fact]
        public void SeveralRecordsInOneCallFindEachTheirMatch()
        {
            service.Init(Sample.Hash, Sample.Table);

            var rows = Sample.Rows(find("Robert", "Browne", "Mary", "Jonson"));

            // r[3] is Matching Record and the last value the id: id 3 answers searched record 1
            // (Mary Jonson), id 5 record 0 (Robert Browne); Mary's row leads since Browne against
            // Brown is 5/6, giving (1 + 5/6) / 2 ≈ 91.67 below 92.86.
            Assert.Equal(new[] { "3:1", "5:0" }, rows.Select(r => r.Last() + ":" + r[3]));
        }

        [Fact]
        public void RecordsSharingAMatchGetItOnceEach()
        {
            // a second definition, on City, makes MatchingFieldNames FirstName, LastName, City
            File.WriteAllText(Path.Combine("Projects", "namesorcity.dmeproj"), File.ReadAllText(Path.Combine("Projects", "customers.dmeproj"))
                .Replace("</Project>", "<MatchDefinition><Criterion><Field DataSource=\"customers\" Name=\"City\" /></Criterion></MatchDefinition></Project>"));
            using (var engine = new EngineWrapper("namesorcity"))
            {
                var results = engine.FindMatches(new[] { "Mary", "Jonson", "Paris", "Mary", "Johnsen", "Paris" }, 5);

                // Both searched records match id 3, and each gets its own row, numbered 0 and 1 in
                // column 7.
                Assert.Equal(new[] { "0:3", "1:3" }, Enumerable.Range(0, results.RecordCount).Select(row => results.GetData(row, 7) + ":" + results.GetData(row, "id")));
            }
        }

        [Fact]
        public void RecordsCapsTheRowsBestScoreFirst()
        {
            service.Init(Sample.Hash, Sample.Table);
            changeLevel(0);

            var rows = Sample.Rows(service.GetMatches(Sample.Hash, Sample.Table, new[] { "Marie", "Johnson" }, 3));

            Assert.Equal(3, rows.Length);
            Assert.Equal(new[] { "4", "3" }, rows.Take(2).Select(r => r.Last()));
            // Column 4 is Score; the parsed scores must already be in descending order.
            Assert.Equal(rows.Select(r => double.Parse(r[4])).OrderByDescending(s => s), rows.Select(r => double.Parse(r[4])));
        }
    }
}
