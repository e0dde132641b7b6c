/*
 * Implements the service contract over a static registry of EngineWrapper instances, keyed by
 * lowercased table name and guarded by locking the dictionary. Each call first requires hash to
 * equal PortableHash.GetHash(tableName), which is "dm" followed by the lowercased name, then
 * forwards to the registered wrapper. Init creates and registers a wrapper and Unload disposes and
 * removes it. The other calls return "error", false or null when the name is not registered.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using dataladder.XtraGridHelper;
using dataladder.Matching;
using dataladder.Matching.Project;
using dataladder.Data;
using DataMatch.Data.Enums;
using dataladder.Matching.SpecialConditions;


namespace SampleServiceNamespace
{
    public class SampleService : ISampleService
    {
        /// <summary>
        /// Shared by every service instance. Searches run outside this lock and rely on each
        /// wrapper's own search lock, while edits hold it for the whole call.
        /// </summary>
        private static Dictionary<string, EngineWrapper> startedEngines = new Dictionary<string, EngineWrapper>();

        #region Public methods

        public string[] GetMatches(string hash, string tableName, string[] values, int records)
        {
            string[] ret = new string[] { "error" };
            var expectedHash = PortableHash.GetHash(tableName);

            if (hash == expectedHash)
            {
                EngineWrapper engine;
                bool started;
                lock (startedEngines)
                {
                    started = startedEngines.TryGetValue(tableName.ToLower(), out engine);
                }
                if (started)
                {
                    InMemoryTable table = engine.FindMatches(tableName, values, records, true); 

                    //Format result. Remove uninteresting fields. Wanted fields start at 13
                    int NFirstUninterestingFields = Enum.GetValues(typeof(PreviewFinalResultsStaticFields)).Length;
                    // Of the first N static columns, only 1, 3, 5, 7 and 12 are returned, so nCols
                    // is the column count minus (N - 5). With N = 13 and 20 columns, nCols = 12:
                    // columns 13 to 19 plus those five.
                    int NLastUninterestingFields = NFirstUninterestingFields - 5; //5 removed fields at the end
                    // At most records rows are sent, even when the table holds more.
                    int nRows = Math.Min(records, table.RecordCount);
                    int nCols = table.ColumnCount - NLastUninterestingFields;
                    // Flat layout: nCols, then nCols names, then nRows rows of nCols values, so
                    // nCols * (nRows + 1) + 1 entries. For example, 12 columns and 2 rows give 37.
                    ret = new string[nCols * (nRows + 1) + 1];
                    int index = 0;
                    ret[index++] = nCols.ToString();
                    for (int col = 0; col < table.ColumnCount; col++)
                    {
                        if (col >= NFirstUninterestingFields || col == 3 || col == 7 || col == 5 || col == 1 || col == 12)
                        {
                            ret[index++] = table.GetColumnName(col);
                        }
                    }
                    
                    for (int row = 0; row < nRows; row++)
                    {
                        for (int col = 0; col < table.ColumnCount; col++)
                        {
                            if (col >= NFirstUninterestingFields || col == 3 || col == 7 || col == 5 || col == 1 || col == 12)
                            {
                                object o = table.GetData(row, col);
                                // Null and DBNull cells become empty strings.
                                if (o == null || o == DBNull.Value)
                                {
                                    o = "";
                                }
                                ret[index++] = o.ToString();
                            }
                        }
                    }
                }
            }
            return ret;
        }

        public string[] GetMatchingFields(string hash, string tableName)
        {
            string[] ret = new string[] { "error" };
            var expectedHash = PortableHash.GetHash(tableName);

            if (hash == expectedHash)
            {
                EngineWrapper engine;
                bool started;
                lock (startedEngines)
                {
                    started = startedEngines.TryGetValue(tableName.ToLower(), out engine);
                }
                if (started)
                {
                    // This order defines how values arrays for GetMatches are laid out: one record
                    // per run of this many values.
                    ret = engine.MatchingFieldNames;
                }
            }
            return ret;
        }


        /// <summary>
        /// The whole call holds the registry lock, so concurrent Init calls for one name build at
        /// most one wrapper. Leftover files are cleared only when no engine is registered. The
        /// lowercased name serves as the project name. A wrapper whose construction left errors is
        /// disposed and not registered, while an exception from the constructor leaves Init.
        /// Returns whether the name is now registered, which is also true when it already was.
        /// </summary>
        public bool Init(string hash, string tableName, bool useLog = false, bool doTransformation = false)
        {
            bool ret = false;
            lock (startedEngines)
            {
                var expectedHash = PortableHash.GetHash(tableName);

                if (hash == expectedHash)
                {
                    var key = tableName.ToLower();
                    if (startedEngines.Count == 0)
                    {
                        EngineWrapper.RemoveRemainedFiles();
                    }
                    if (!startedEngines.ContainsKey(key))
                    {
                        var engine = new EngineWrapper(key, useLog, doTransformation);
                        if (string.IsNullOrEmpty(engine.Errors))
                        {
                            startedEngines.Add(key, engine);
                        }
                        else
                        {
                            engine.Dispose();
                        }
                    }
                    // An existing wrapper is kept as it is, even when useLog or doTransformation
                    // differ.
                    ret = startedEngines.ContainsKey(key);
                }
            }
            return ret;
        }

        public bool IsRunning(string hash, string tableName)
        {
            bool ret = false;
            lock (startedEngines)
            {
                var expectedHash = PortableHash.GetHash(tableName);

                if (hash == expectedHash)
                {
                    var key = tableName.ToLower();
                    ret = startedEngines.ContainsKey(key);
                }
            }
            return ret;
        }

        public bool Unload(string hash, string tableName)
        {
            bool ret = false;
            // IsRunning checks the hash and the registration under its own lock, and the removal
            // then takes the lock again.
            if (IsRunning(hash, tableName))
            {
                var key = tableName.ToLower();
                lock (startedEngines)
                {
                    EngineWrapper eng = startedEngines[key];
                    eng.Dispose();
                    startedEngines.Remove(key);
                    ret = true;
                }
            }
            return ret;
        }

        public bool InsertRecord(string hash, string tableName, string[] fields, string[] values, out string[] inserted, out string error)
        {
            bool ret = false;
            inserted = null;
            error = "";
            lock (startedEngines)
            {
                var expectedHash = PortableHash.GetHash(tableName);

                if (hash == expectedHash)
                {
                    EngineWrapper engine;
                    if (startedEngines.TryGetValue(tableName.ToLower(), out engine))
                    {
                        // The wrapper inserts into its project's table, using the caller's
                        // field/value pairs.
                        ret = engine.InsertRecord(fields, values, out var changedRecords, out error);
                        if (!ret)
                        {
                            return ret;
                        }
                        List<string> insertedList = new List<string>();
                        //columns
                        int nCols = changedRecords.Columns.Count;
                        insertedList.Add(nCols.ToString());
                        for (int i = 0; i < nCols; i++)
                        {
                            insertedList.Add(changedRecords.Columns[i].ColumnName ?? "");
                        }
                        //rows
                        for (int i = 0; i < changedRecords.Rows.Count; i++)
                        {
                            DataRow row = changedRecords.Rows[i];
                            for (int j = 0; j < nCols; j++)
                            {
                                // SQL nulls arrive as DBNull rather than null, and DBNull's text
                                // is empty.
                                insertedList.Add((row[j] ?? "").ToString());
                            }
                        }
                        inserted = insertedList.ToArray();
                        // Only an insert without errors reaches the cache. The cache method places
                        // value i under MatchingFieldNames[i % n], so values land by position in
                        // matching-field order, not by the names in fields.
                        if (string.IsNullOrEmpty(error))
                        {

                            //Add the inserted record to the match cache
                            engine.AddToCacheTableRecordWithOnlyMatchedFields(values);
                        }
                    }
                }
            }
            return ret;
        }

        public bool ChangeThresholds(string hash, string tableName, int high, int low, out string error)
        {
            bool ret = false;
            error = "";
            lock (startedEngines)
            {
                var expectedHash = PortableHash.GetHash(tableName);

                if (hash == expectedHash)
                {
                    EngineWrapper engine;
                    if (startedEngines.TryGetValue(tableName.ToLower(), out engine))
                    {
                        // low is passed as a fraction, so 80 becomes 0.8, and it applies from the
                        // wrapper's next search.
                        engine.SetThreshold(low/100.0);
                        ret = true;
                    }
                }
            }
            return ret;
        }

        public bool UpdateRecord(string hash, string tableName, string[] values, string id, out string error)
        {
            bool ret = false;
            error = "";
            lock (startedEngines)
            {
                var expectedHash = PortableHash.GetHash(tableName);

                if (hash == expectedHash)
                {
                    EngineWrapper engine;
                    if (startedEngines.TryGetValue(tableName.ToLower(), out engine))
                    {
                        // The caller's tableName is passed through to the UPDATE as given.
                        ret = engine.UpdateRecord(tableName, values, id, out error);
                    }
                }
            }
            return ret;
        }

        public bool DeleteRecord(string hash, string tableName, string id, out string error)
        {
            bool ret = false;
            error = "";
            lock (startedEngines)
            {
                var expectedHash = PortableHash.GetHash(tableName);

                if (hash == expectedHash)
                {
                    EngineWrapper engine;
                    if (startedEngines.TryGetValue(tableName.ToLower(), out engine))
                    {
                        // As with update, the caller's tableName goes straight into the DELETE.
                        ret = engine.DeleteRecord(tableName, id, out error);
                    }
                }
            }
            return ret;
        }


        public string GetCommonName(string firstname)
        {
            string commonName = CommonNames.Get(firstname);
            return commonName;
        }

        #endregion
    }
}
