/*
 * Checks inserting, updating and deleting records of the sample table, through the service with
 * its hash check and through EngineWrapper, by reading the database back with SQL afterwards. The
 * fresh database holds eight customers, so the first inserted record gets id 9. The log test
 * expects changes made through the service after loading to show in later searches without
 * reloading.
 */
using System.Threading;
using SampleServiceNamespace;
using Xunit;

namespace SampleService.Tests
{
    public class RecordTests
    {
        readonly SampleServiceNamespace.SampleService service = Sample.Reset();

        [Fact]
        public void InsertUpdateAndDeleteChangeTheTable()
        {
            service.Init(Sample.Hash, Sample.Table);

            // Insert takes field names and values apart; its out answer has the GetMatches layout:
            // column count 6, the names, then the stored row with 0 duplicate counters and the new
            // id.
            Assert.True(service.InsertRecord(Sample.Hash, Sample.Table, new[] { "FirstName", "LastName", "City" },
                new[] { "Zoe", "O'Neil", "Dublin" }, out var inserted, out var error), error);
            Assert.Equal(new[] { "6", "FirstName", "LastName", "City", "StrongDuplicate", "Duplicate", "id",
                "Zoe", "O'Neil", "Dublin", "0", "0", "9" }, inserted);

            // Town is not a column of customers, so the insert fails and gives an error text.
            Assert.False(service.InsertRecord(Sample.Hash, Sample.Table, new[] { "FirstName", "Town" }, new[] { "Ann", "Reno" }, out inserted, out error));
            Assert.NotEmpty(error);

            // UpdateRecord takes values in table column order, FirstName to Duplicate, with the id
            // passed on its own.
            Assert.True(service.UpdateRecord(Sample.Hash, Sample.Table, new[] { "Zoey", "Neil", "Cork", "1", "2" }, "9", out error), error);
            Assert.Equal("Zoey|Neil|Cork|1|2", Sample.Execute("select FirstName || '|' || LastName || '|' || City || '|' || StrongDuplicate || '|' || Duplicate from customers where id = 9"));

            Assert.True(service.DeleteRecord(Sample.Hash, Sample.Table, "1", out error), error);
            Assert.Equal("2,3,4,5,6,7,8,9", Sample.Execute("select id from customers"));
        }

        [Fact]
        public void UpdateQuotesTextColumnsOnly()
        {
            service.Init(Sample.Hash, Sample.Table);

            // The same text 1+1 is expected to stay as text in FirstName but end as 2 in the
            // numeric StrongDuplicate.
            Assert.True(service.UpdateRecord(Sample.Hash, Sample.Table, new[] { "1+1", "Smith", "Boston", "1+1", "0" }, "1", out var error), error);

            Assert.Equal("1+1|2", Sample.Execute("select FirstName || '|' || StrongDuplicate from customers where id = 1"));
        }

        [Fact]
        public void RecordCallsRefuseWrongHash()
        {
            service.Init(Sample.Hash, Sample.Table);

            Assert.False(service.InsertRecord("wrong", Sample.Table, new[] { "FirstName" }, new[] { "Zoe" }, out _, out _));
            Assert.False(service.UpdateRecord("wrong", Sample.Table, new[] { "Zoe", "Smith", "Boston", "0", "0" }, "1", out _));
            Assert.False(service.DeleteRecord("wrong", Sample.Table, "1", out _));

            // Eight rows and the unchanged lowest first name show that none of the three calls
            // touched the table.
            Assert.Equal("8|John", Sample.Execute("select count(*) || '|' || min(FirstName) from customers"));
        }

        [Fact]
        public void LogModeFindsChangesMadeAfterLoading()
        {
            Assert.True(service.Init(Sample.Hash, Sample.Table, useLog: true));
            Thread.Sleep(1100); // the log counts changes made after the second of loading

            service.UpdateRecord(Sample.Hash, Sample.Table, new[] { "Xavier", "Quinn", "Chicago", "0", "0" }, "3", out _);
            service.UpdateRecord(Sample.Hash, Sample.Table, new[] { "Mari", "Jonsen", "Chicago", "0", "0" }, "3", out _); // in the same second
            service.DeleteRecord(Sample.Hash, Sample.Table, "5", out _);
            service.InsertRecord(Sample.Hash, Sample.Table, new[] { "FirstName", "LastName" }, new[] { "Zoe", "Neil" }, out _, out _);

            // Only the later update to id 3, the delete of id 5 and the insert with id 9 show in
            // the searches; the old Mary Johnson values no longer match.
            Assert.Equal("3", Sample.Ids(service.GetMatches(Sample.Hash, Sample.Table, new[] { "Mari", "Jonsen" }, 5)));
            Assert.Equal("", Sample.Ids(service.GetMatches(Sample.Hash, Sample.Table, new[] { "Mary", "Johnson" }, 5)));
            Assert.Equal("", Sample.Ids(service.GetMatches(Sample.Hash, Sample.Table, new[] { "Robert", "Brown" }, 5)));
            Assert.Equal("9", Sample.Ids(service.GetMatches(Sample.Hash, Sample.Table, new[] { "Zoe", "Neil" }, 5)));
        }

        [Fact]
        public void DuplicateCountersAndPlainInsertChangeTheTable()
        {
            using (var engine = new EngineWrapper(Sample.Table))
            {
                // Expected to set StrongDuplicate to 3 and Duplicate to 4 on id 2, as the check
                // after the block reads back.
                Assert.True(engine.UpdateRecord(Sample.Table, 2, 3, 4, out var error), error);
                Assert.True(engine.InsertRecord(Sample.Table, new[] { "Ann", "Lee", "Reno", "5", "6" }, out error), error);
            }

            Assert.Equal("3|4", Sample.Execute("select StrongDuplicate || '|' || Duplicate from customers where id = 2"));
            Assert.Equal("Ann|Lee|Reno|5|6", Sample.Execute("select FirstName || '|' || LastName || '|' || City || '|' || StrongDuplicate || '|' || Duplicate from customers where id = 9"));
        }
    }
}
