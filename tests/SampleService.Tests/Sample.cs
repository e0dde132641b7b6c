using System;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using SampleServiceNamespace;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SampleService.Tests
{
    /// <summary>
    /// A copy of the repository's sample folder, made the working directory as the service's start expects.
    /// </summary>
    public static class Sample
    {
        public const string Table = "customers";
        public static readonly string Hash = PortableHash.GetHash(Table);
        /// <summary>
        /// Initialised once per test run, before Reset first runs; from then on the working
        /// directory is the copy, for every test.
        /// </summary>
        static readonly string folder = copySample();

        static string copySample()
        {
            var source = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the build output; some ancestor must hold a sample folder, or Parent
            // turns null and the loop throws.
            while (!Directory.Exists(Path.Combine(source.FullName, "sample")))
            {
                source = source.Parent;
            }
            var target = Path.Combine(Path.GetTempPath(), "SampleServiceTests-" + Guid.NewGuid());
            // Database files are left behind, so the database only comes from customers.sql in
            // Reset.
            foreach (var file in Directory.GetFiles(Path.Combine(source.FullName, "sample"), "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".db")))
            {
                // Keeps the path after the sample folder, separator included: source "/r" and file
                // "/r/sample/x.sql" give Substring(2 + 6 + 1) = "/x.sql".
                var copy = target + file.Substring(source.FullName.Length + "sample".Length + 1);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Execute opens customers.db by a relative path, so it resolves inside this copy.
            Directory.SetCurrentDirectory(target);
            return target;
        }

        /// <summary>A fresh sample database, and the service with no table loaded.</summary>
        public static SampleServiceNamespace.SampleService Reset()
        {
            Execute(File.ReadAllText(Path.Combine(folder, "customers.sql")));
            var service = new SampleServiceNamespace.SampleService();
            service.Unload(Hash, Table);
            return service;
        }

        /// <summary>Runs SQL on the sample database; the first column of its rows, joined by ','.</summary>
        public static string Execute(string sql)
        {
            using (var connection = new SqliteConnection("Data Source=customers.db"))
            {
                connection.Open();
                using (var reader = new SqliteCommand(sql, connection).ExecuteReader())
                {
                    var values = new System.Collections.Generic.List<string>();
                    while (reader.Read())
                    {
                        // A NULL value becomes an empty string, and no rows give "".
                        values.Add(Convert.ToString(reader.GetValue(0)));
                    }
                    return string.Join(",", values);
                }
            }
        }

        /// <summary>The rows of GetMatches' answer: nCols, then the column names, then the values, row by row.</summary>
        public static string[][] Rows(string[] matches)
        {
            int nCols = int.Parse(matches[0]);
            // Skips the nCols slot and the header row: nCols 2 and 5 entries give (4 / 2) - 1 = 1
            // data row, entries 3 and 4.
            return Enumerable.Range(1, (matches.Length - 1) / nCols - 1)
                .Select(row => matches.Skip(1 + row * nCols).Take(nCols).ToArray()).ToArray();
        }

        /// <summary>The ids (last column) of GetMatches' rows.</summary>
        public static string Ids(string[] matches) => string.Join(",", Rows(matches).Select(r => r.Last()));
    }
}
