// Stand-in for the DataMatch engine library's matching (dataladder.Matching): settings, match definitions,
// field mapping and a plain match engine (exact or Levenshtein criteria, transitive groups).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dataladder.Data;
using dataladder.Matching.Project;
using DataMatch.Data.Enums;

namespace dataladder.Matching
{
    public static class ApplicationSettings
    {
        public static string ProjectsPath { get; set; } = underWorkingDirectory("Projects");
        public static string DataPath { get; set; } = underWorkingDirectory("Data");
        public static string TempDataPath { get; set; } = underWorkingDirectory("Temp");
        public static string AccuPath { get; set; } = underWorkingDirectory("Accu");
        public static string GeoCodePath { get; set; } = underWorkingDirectory("Geo");

        static string underWorkingDirectory(string folder) =>
            Path.Combine(Directory.GetCurrentDirectory(), folder) + Path.DirectorySeparatorChar;

        public static void Load()
        {
            ProjectsPath = string.IsNullOrEmpty(ProjectsPath) ? underWorkingDirectory("Projects") : ProjectsPath;
            DataPath = string.IsNullOrEmpty(DataPath) ? underWorkingDirectory("Data") : DataPath;
            TempDataPath = string.IsNullOrEmpty(TempDataPath) ? underWorkingDirectory("Temp") : TempDataPath;
            AccuPath = string.IsNullOrEmpty(AccuPath) ? underWorkingDirectory("Accu") : AccuPath;
            GeoCodePath = string.IsNullOrEmpty(GeoCodePath) ? underWorkingDirectory("Geo") : GeoCodePath;
        }
    }

    public class MatchDefinitionBuilder
    {
        public MultipleMatchDefinitionsManager MultipleMatchDefinitionsManager { get; } = new MultipleMatchDefinitionsManager();

        public AvailableFields AvailableFields { get; } = new AvailableFields();

        public void InitialMapping()
        {
            foreach (var table in AvailableFields.TableList)
            {
                AvailableFields.MapByName(table);
            }
        }
    }

    /// <summary>Match definitions, joined by OR.</summary>
    public class MultipleMatchDefinitionsManager : List<MatchCriteriaList>
    {
    }

    /// <summary>The criteria of one match definition, joined by AND.</summary>
    public class MatchCriteriaList : List<MatchCriteria>
    {
        public List<MatchDefinitionMappedToField> DetermineFieldsToIndex(string dataSourceName, ITable2CoordsMapper table)
        {
            var result = new List<MatchDefinitionMappedToField>();
            foreach (var criterion in this)
            {
                string field = criterion.GetMappedFieldName(dataSourceName, out bool found);
                if (found && table.GetColumnNames().Contains(field, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(new MatchDefinitionMappedToField { FieldName = field });
                }
            }
            return result;
        }
    }

    public class MatchDefinitionMappedToField
    {
        public string FieldName { get; set; }
    }

    public class MatchCriteria
    {
        internal readonly Dictionary<string, string> MappedFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool Fuzzy { get; set; }

        /// <summary>The lowest similarity, from 0 to 1, of a fuzzy criterion.</summary>
        public double Level { get; set; }

        public string GetMappedFieldName(string dataSourceName, out bool found)
        {
            found = MappedFields.TryGetValue(dataSourceName ?? "", out string field);
            return field;
        }

        public void MapField(string dataSourceName, string fieldName)
        {
            MappedFields[dataSourceName] = fieldName;
        }
    }

    public class AvailableFields
    {
        public List<AvailableFieldsFromOneTable> TableList { get; } = new List<AvailableFieldsFromOneTable>();

        public int TableCount => TableList.Count;

        public List<MappedFieldsRow> MappedFieldsRowList { get; } = new List<MappedFieldsRow>();

        /// <summary>Puts each field of the table into the row of the same name; a field with no row gets a new row.</summary>
        internal void MapByName(AvailableFieldsFromOneTable table)
        {
            for (int i = 0; i < table.Count; i++)
            {
                var field = table[i];
                var row = MappedFieldsRowList.Find(r => string.Equals(r.FirstNotEmptyFieldMapInfo?.FieldName, field.FieldName, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                {
                    row = new MappedFieldsRow();
                    MappedFieldsRowList.Add(row);
                }
                row.AddField(field);
            }
        }
    }

    public class AvailableFieldsFromOneTable
    {
        readonly DataSourceInfo dataSource;
        readonly List<FieldMapInfo> fields;
        OnDriveTable table;

        public AvailableFieldsFromOneTable(DataSourceInfo dataSource)
        {
            this.dataSource = dataSource;
            fields = dataSource.InputTable.GetColumnNames()
                .Select(c => new FieldMapInfo { FieldName = c, TableName = dataSource.Name }).ToList();
        }

        public int Count => fields.Count;

        public FieldMapInfo this[int index] => fields[index];

        /// <summary>The data source's current InputTable until set.</summary>
        public OnDriveTable Table
        {
            get { return table ?? dataSource.InputTable; }
            set { table = value; }
        }
    }

    public class FieldMapInfo
    {
        public string FieldName { get; set; }

        public string TableName { get; set; }
    }

    public class MappedFieldsRow
    {
        readonly List<FieldMapInfo> fields = new List<FieldMapInfo>();

        public bool Include { get; set; } = true;

        public FieldMapInfo this[string tableName] =>
            fields.Find(f => string.Equals(f.TableName, tableName, StringComparison.OrdinalIgnoreCase));

        public FieldMapInfo FirstNotEmptyFieldMapInfo => fields.Find(f => !string.IsNullOrEmpty(f.FieldName));

        public void AddField(FieldMapInfo field)
        {
            fields.RemoveAll(f => string.Equals(f.TableName, field.TableName, StringComparison.OrdinalIgnoreCase));
            fields.Add(field);
        }
    }

    public class MatchEngine : IDisposable
    {
        class Match
        {
            public int DataSourceA, RecordA, DataSourceB, RecordB, Definition;
            public double Score;
            public double[] FieldScores;
        }

        readonly ProjectInfo project;
        // data source → record → definition → criterion → value (null where the criterion isn't mapped)
        readonly Dictionary<int, string[][][]> index = new Dictionary<int, string[][][]>();
        readonly List<Match> matches = new List<Match>();
        List<int> cachedDataSources = new List<int>();

        internal MatchEngine(ProjectInfo project)
        {
            this.project = project;
        }

        public List<KeyValuePair<int, int>> DataSourceIndexPairList { get; } = new List<KeyValuePair<int, int>>();

        public MultipleMatchDefinitionsManager MultipleMatchDefinitionsManager => project.MatchDefinitionBuilder.MultipleMatchDefinitionsManager;

        public ITable2CoordsMapper FinalScoresGroupsTable { get; private set; }

        public bool UseApiAcceleration { get; set; }

        public bool AllRecordsInGroupMustBeSimilar { get; set; }

        public bool LoadAllInMemory { get; set; }

        public void AddPairToMatchList(int a, int b)
        {
            DataSourceIndexPairList.Add(new KeyValuePair<int, int>(a, b));
        }

        public void SetCachedDataSources(List<int> dataSources)
        {
            cachedDataSources = new List<int>(dataSources);
        }

        public void DoIndex()
        {
            for (int i = 0; i < project.DataSourceCount; i++)
            {
                ReindexSingleDataSource(i);
            }
        }

        public void ReindexSingleDataSource(int dataSourceIndex)
        {
            var dataSource = project[dataSourceIndex];
            var table = dataSource.TransformedValuesTable;
            // definition → criterion → the mapped column of this data source, or null
            var fields = MultipleMatchDefinitionsManager.Select(criteria => criteria.Select(criterion =>
            {
                string field = criterion.GetMappedFieldName(dataSource.Name, out bool found);
                return found && table.HasColumn(field) ? field : null;
            }).ToArray()).ToArray();
            var records = new string[table.RecordCount][][];
            for (int record = 0; record < records.Length; record++)
            {
                records[record] = fields.Select(criteria => criteria.Select(field =>
                    field == null ? null : Convert.ToString(table.GetData(record, field))).ToArray()).ToArray();
            }
            index[dataSourceIndex] = records;
        }

        public void DoMatch(int maxMatches, bool p = true)
        {
            for (int i = 0; i < project.DataSourceCount; i++)
            {
                if (!cachedDataSources.Contains(i) || !index.ContainsKey(i))
                {
                    ReindexSingleDataSource(i);
                }
            }
            matches.Clear();
            foreach (var pair in DataSourceIndexPairList)
            {
                var recordsA = index[pair.Key];
                var recordsB = index[pair.Value];
                for (int recordB = 0; recordB < recordsB.Length; recordB++)
                {
                    var found = new List<Match>();
                    for (int recordA = 0; recordA < recordsA.Length; recordA++)
                    {
                        var match = compare(recordsA[recordA], recordsB[recordB]);
                        if (match != null)
                        {
                            match.DataSourceA = pair.Key;
                            match.RecordA = recordA;
                            match.DataSourceB = pair.Value;
                            match.RecordB = recordB;
                            found.Add(match);
                        }
                    }
                    matches.AddRange(found.OrderByDescending(m => m.Score).ThenBy(m => m.RecordA).Take(maxMatches));
                }
            }
        }

        /// <summary>The best passing definition of two records, or null.</summary>
        Match compare(string[][] a, string[][] b)
        {
            Match best = null;
            var definitions = MultipleMatchDefinitionsManager;
            for (int definition = 0; definition < definitions.Count; definition++)
            {
                var criteria = definitions[definition];
                var scores = new double[criteria.Count];
                bool passes = criteria.Count > 0;
                for (int i = 0; i < criteria.Count && passes; i++)
                {
                    string valueA = a[definition][i], valueB = b[definition][i];
                    if (string.IsNullOrEmpty(valueA) || string.IsNullOrEmpty(valueB))
                    {
                        passes = false;
                    }
                    else if (criteria[i].Fuzzy)
                    {
                        scores[i] = similarity(valueA, valueB);
                        passes = scores[i] >= criteria[i].Level;
                    }
                    else
                    {
                        scores[i] = 1;
                        passes = valueA == valueB;
                    }
                }
                double score = 100 * scores.DefaultIfEmpty().Average();
                if (passes && (best == null || score > best.Score))
                {
                    best = new Match { Definition = definition, Score = score, FieldScores = scores };
                }
            }
            return best;
        }

        /// <summary>1 − Levenshtein distance / length of the longer value.</summary>
        static double similarity(string a, string b)
        {
            var previous = Enumerable.Range(0, b.Length + 1).ToArray();
            for (int i = 1; i <= a.Length; i++)
            {
                var current = new int[b.Length + 1];
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int substitution = previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1);
                    current[j] = Math.Min(substitution, Math.Min(previous[j], current[j - 1]) + 1);
                }
                previous = current;
            }
            return 1 - (double)previous[b.Length] / Math.Max(Math.Max(a.Length, b.Length), 1);
        }

        public void ProcessFinalResults(bool p = true)
        {
            // records joined by kept matches, transitively
            var parent = new Dictionary<(int, int), (int, int)>();
            Func<(int, int), (int, int)> find = null;
            find = node => parent[node].Equals(node) ? node : (parent[node] = find(parent[node]));
            var best = new Dictionary<(int, int), Match>();
            var counts = new Dictionary<(int, int), int>();
            foreach (var match in matches)
            {
                var a = (match.DataSourceA, match.RecordA);
                var b = (match.DataSourceB, match.RecordB);
                foreach (var node in new[] { a, b })
                {
                    if (!parent.ContainsKey(node))
                    {
                        parent[node] = node;
                    }
                    counts[node] = counts.TryGetValue(node, out int count) ? count + 1 : 1;
                    if (!best.TryGetValue(node, out Match previous) || match.Score > previous.Score)
                    {
                        best[node] = match;
                    }
                }
                parent[find(a)] = find(b);
            }
            var groups = parent.Keys.ToList().GroupBy(find)
                .Select(g => g.OrderBy(n => n.Item1).ThenBy(n => n.Item2).ToList())
                .Where(g => g.Count > 1)
                .OrderBy(g => g[0].Item1).ThenBy(g => g[0].Item2).ToList();

            var table = new InMemoryTable("Final Scores Groups", false, false, 0, true);
            table.AddFields(new[] { "Match Definition", "Group ID", "Group Size", "Data Source Index", "Data Source Name",
                "Record Index", "Record", "Matching Record", "Matching Data Source", "Is Master", "Match Count",
                "Field Scores", "Score" });
            var fieldRows = project.MatchDefinitionBuilder.AvailableFields.MappedFieldsRowList.Where(r => r.Include).ToList();
            table.AddFields(fieldRows.Select(r => r.FirstNotEmptyFieldMapInfo.FieldName).ToArray());
            var tables = project.MatchDefinitionBuilder.AvailableFields.TableList;

            int row = 0;
            for (int group = 0; group < groups.Count; group++)
            {
                foreach (var node in groups[group])
                {
                    var match = best[node];
                    bool isA = match.DataSourceA == node.Item1 && match.RecordA == node.Item2;
                    var dataSource = project[node.Item1];
                    object[] values =
                    {
                        match.Definition, group + 1, groups[group].Count, node.Item1, dataSource.Name,
                        node.Item2, node.Item2 + 1, isA ? match.RecordB : match.RecordA,
                        isA ? match.DataSourceB : match.DataSourceA, node.Equals(groups[group][0]), counts[node],
                        string.Join(";", match.FieldScores.Select(s => s.ToString(System.Globalization.CultureInfo.InvariantCulture))),
                        match.Score
                    };
                    for (int col = 0; col < values.Length; col++)
                    {
                        table.SetData(values[col], row, col);
                    }
                    for (int i = 0; i < fieldRows.Count; i++)
                    {
                        var field = fieldRows[i][dataSource.Name];
                        table.SetData(field == null ? DBNull.Value : tables[node.Item1].Table.GetData(node.Item2, field.FieldName),
                            row, values.Length + i);
                    }
                    row++;
                }
            }
            FinalScoresGroupsTable = table;
        }

        public void Dispose()
        {
            index.Clear();
            matches.Clear();
        }
    }
}
