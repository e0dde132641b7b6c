// Stand-in for the rest of the DataMatch engine library that SampleService calls: licensing (never registered),
// file helpers, address verification settings, common names and the enums.
using System;
using System.Collections.Generic;
using System.IO;

namespace dataladder
{
    static class IOPath
    {
        /// <summary>Callers build Windows paths: takes \ as a directory separator.</summary>
        public static string Local(string path) => path?.Replace('\\', Path.DirectorySeparatorChar);
    }
}

namespace dataladder.Licensing
{
    public class RegistrationWrapper
    {
        public string CustomPathForRegistrationFile { get; set; }

        /// <summary>No licence is registered here.</summary>
        public static DateTime ExpirationDate => DateTime.MinValue;
    }
}

namespace dataladder.IO
{
    public static class IOHelper
    {
        public static void RemoveAllFiles(string dir)
        {
            dir = IOPath.Local(dir);
            if (Directory.Exists(dir))
            {
                foreach (var file in Directory.GetFiles(dir))
                {
                    File.Delete(file);
                }
            }
        }
    }
}

namespace dataladder.AddressVerification
{
    public class AddressVerificationSettings
    {
    }
}

namespace dataladder.Matching.SpecialConditions
{
    public static class CommonNames
    {
        static readonly Dictionary<string, string> formalNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Bill", "William" }, { "Will", "William" }, { "Bob", "Robert" }, { "Rob", "Robert" },
            { "Dick", "Richard" }, { "Jim", "James" }, { "Jon", "John" }, { "Johnny", "John" },
            { "Mike", "Michael" }, { "Tom", "Thomas" }, { "Liz", "Elizabeth" }, { "Beth", "Elizabeth" },
            { "Kate", "Katherine" }, { "Peggy", "Margaret" }, { "Sue", "Susan" }, { "Tony", "Anthony" }
        };

        /// <summary>The formal name of a known nickname; any other name as given.</summary>
        public static string Get(string firstName)
        {
            return firstName != null && formalNames.TryGetValue(firstName, out string formal) ? formal : firstName;
        }
    }
}

namespace DataMatch.Data.Enums
{
    public enum PreviewFinalResultsStaticFields
    {
        MatchDefinition,
        GroupId,
        GroupSize,
        DataSourceIndex,
        DataSourceName,
        RecordIndex,
        Record,
        MatchingRecord,
        MatchingDataSource,
        IsMaster,
        MatchCount,
        FieldScores,
        Score
    }

    public enum OperationModes
    {
        Normal
    }
}
