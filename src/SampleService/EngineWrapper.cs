/*
 * Wraps a matching engine around one project so that search records can be matched on demand and
 * rows of the project's database table can be inserted, updated or deleted. The constructor
 * resolves paths from webservice.ini or from the application settings. Then loadData builds the
 * primary engine, which pairs each project source with an added single-row search source and, when
 * useLog is set, with a source of recent log-table changes. FindMatches fills that search row,
 * reindexes it and matches. It reruns each input record whose group mixes several, then filters
 * and sorts. An optional second engine matches the same search row against a cache of inserted
 * records, and its rows are merged in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Data;

namespace SampleServiceNamespace
{
    /// <summary>
    /// Wrapper for DataMatch engine
    /// </summary>
    public class EngineWrapper : IDisposable
    {
        #region Members
        /// <summary>
        /// Project file name without extension. initializeMatchingEngine loads _projectsPath + this
        /// name + ".dmeproj".
        /// </summary>
        protected readonly string _projectName;
        /// <summary>
        /// Folder that holds the project files. BuildPaths sets it before any engine is built.
        /// </summary>
        protected string _projectsPath;
        string _appDataPath;
        string _appTempDataPath;
        string _accuPath;
        string _geoPath;
        /// <summary>
        /// Primary key column name, read from the ini section "PkFieldName" under the project name.
        /// It goes unquoted into the WHERE clauses of UpdateRecord and DeleteRecord and into the
        /// log query. unifyResults uses it to link log rows to result rows. BuildPaths requires it
        /// only when useLog is set.
        /// </summary>
        string _pkField;

        /// <summary>
        /// Index of the single-row search source in the primary engine: DataSourceCount minus 1, or
        /// minus 2 when the log source follows it. With one project source and useLog, the sources
        /// are 0 project, 1 search and 2 log, so this is 1. unifyResults drops rows that come from
        /// this source.
        /// </summary>
        protected int dataSourceSearchIndex;
        /// <summary>
        /// Index of the search source inside matchEngine2. It is fixed at 2 because that project
        /// holds the project source at 0 and the cached source at 1.
        /// </summary>
        int dataSourceCacheIndex;
        protected string dataSourceNameLog;
        /// <summary>
        /// Data source whose input table is the single-row table. It is added to both engines'
        /// projects, so both searches refill the same table.
        /// </summary>
        protected dataladder.Matching.Project.DataSourceInfo dataSourceInfoSearchRecord = null;
        /// <summary>
        /// Log data source, present in the primary project only when useLog is set. Every primary
        /// search replaces its input table with a fresh log import.
        /// </summary>
        protected dataladder.Matching.Project.DataSourceInfo dataSourceInfoLog = null;
        /// <summary>
        /// Data source over cachedTable. PrepareCachedDataSource creates it, and it sits in the
        /// second engine's project at index 1.
        /// </summary>
        dataladder.Matching.Project.DataSourceInfo dataSourceInfoCached = null;
        /// <summary>
        /// Project loaded by initializeMatchingEngine. Its index 0 is the main source that
        /// GetMainTable, IsInputDataColumn and the slim FindMatches output read.
        /// </summary>
        protected dataladder.Matching.Project.ProjectInfo projectInfo = null;
        protected dataladder.Matching.MatchEngine matchEngine = null;
        /// <summary>
        /// Second engine, built only when the cache is enabled. It compares the cached records with
        /// the search row.
        /// </summary>
        dataladder.Matching.MatchEngine matchEngine2 = null;
        /// <summary>
        /// Result tables that Dispose releases when set. FindMatches hands them to
        /// FindMatchesParameter as its starting results argument.
        /// </summary>
        dataladder.Data.InMemoryTable resultsTable = null;
        dataladder.Data.InMemoryTable resultsTable2 = null;

        // name of matchfield or logfield is constant 
        const int firstCol = 0;
        /// <summary>
        /// ACTION value given to the search row when useLog is set, so that row carries a non-empty
        /// action that is not "D".
        /// </summary>
        protected const string singleRowOriginal = "O";

        /// <summary>
        /// Ordered names of the fields a caller supplies values for, set by
        /// createSingleRowTableAndDetermineFieldNames. A values array is a flat run of records of
        /// this length. With 3 names, 6 values form two records, and value i goes to record i / 3
        /// and field i % 3.
        /// </summary>
        public string[] MatchingFieldNames;
        /// <summary>
        /// Trimmed names of the main table's mapped fields, in mapped-row order. The tableName
        /// overload of InsertRecord and the values overload of UpdateRecord use every entry except
        /// the last. DetermineSqlFieldTypes builds the quoting map from all of them.
        /// </summary>
        public string[] TableFieldNames;
        /// <summary>
        /// Maps a lowercase field name to whether its SQL value is wrapped in single quotes;
        /// DetermineSqlFieldTypes fills it. Looking up a name that is not in the map throws
        /// KeyNotFoundException, which the insert and update methods catch and report through
        /// error.
        /// </summary>
        Dictionary<string, bool> _tableFieldQuotesNeeded;
        protected bool useLog;
        protected bool doTransformation;
        /// <summary>
        /// Diagnostic list from BuildPaths. It holds the config path, the marker "parser not null "
        /// when the ini file was read, then the projects, data, temp, address verification and geo
        /// paths as resolved.
        /// </summary>
        public string[] Pathes;

        /// <summary>
        /// Collects the messages and stack traces of caught exceptions. SampleService.Init treats a
        /// non-empty value after construction as failure and disposes the wrapper.
        /// </summary>
        public string Errors { get; set; }
        /// <summary>
        /// Name of this instance's cache table, used both as its file name under importedDataPath
        /// and as the source name in criterion mappings. instanceNumber keeps it distinct per
        /// wrapper, e.g. "cached table 0" and "cached table 1".
        /// </summary>
        string dataSourceNameCached { get { return string.Format("cached table {0}", instanceNumber); } }
        private bool _useApi = false;
        /// <summary>
        /// Before loadData has built matchEngine, the setter only stores the value, which loadData
        /// then applies. After that, the setter forwards the value straight to the engine.
        /// </summary>
        public bool UseApi
        {
            get
            {
                return _useApi;
            }
            set
            {
                _useApi = value;
                if (matchEngine != null)
                    matchEngine.UseApiAcceleration = this._useApi;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes an instance of EngineWrapper.
        /// </summary>
        /// <param name="projectName">The name of the .dmeproj project</param>
        /// <param name="useLog">If true, then the project's log table is loaded and used.</param>
        /// <param name="doTransformation"></param>
        /// <param name="pathToConfig">the full path to .ini file. If null or empty, the configuration path in 
        /// dataladder.Matching.ApplicationSettings is used.</param>
        public EngineWrapper(string projectName, bool useLog = false, bool doTransformation = false, string pathToConfig = "", string conString = "", bool useApi = false, bool useCache = false)
        {
            // Errors must start empty because Init judges success by whether it is still empty.
            // The fields below must be set before loadData reads them.
            Errors = "";
            _useApi = useApi;
            UseCacheTable = useCache;

            // These static folders hang under the temp data path. createDirectoryIfNotExist
            // returns false instead of throwing when creation fails.
            var importedDataRejectedPath = System.IO.Path.Combine(importedDataPath, "uncomplete");
            createDirectoryIfNotExist(importedDataRejectedPath);
            createDirectoryIfNotExist(tempDataPath);
            createDirectoryIfNotExist(resultsDataPath);
            this.useLog = useLog;
            this.doTransformation = doTransformation;

            // BuildPaths must run before loadData because it sets the projects path, the
            // connection string and the key field. Its exceptions for absent ini keys are not
            // caught here and leave the constructor.
            BuildPaths(projectName, useLog, pathToConfig);

            _projectName = projectName;
            _tableName = projectName;
            // dataSourceNameSingleRow starts as "single row table" from its initializer, so
            // project "clients" gives "single row tableclients". The same string names the search
            // table and its criterion mappings.
            dataSourceNameSingleRow += projectName;
            // Log source name used for criterion mappings and for the imported log table, e.g.
            // "clientsLog".
            dataSourceNameLog = projectName + "Log";

            // The registration path is set on the wrapper before the engine is loaded below.
            var reg = new dataladder.Licensing.RegistrationWrapper();
            reg.CustomPathForRegistrationFile = pathForRegistrationFile;
            string error;

            var expire = dataladder.Licensing.RegistrationWrapper.ExpirationDate;
            // Builds the engines. Failures go into Errors instead of escaping the constructor.
            loadData(out error);
        }
        #endregion

        #region adding to Cache Table
        /// <summary>
        /// Forwards to AddToCacheTableRecordWithOnlyMatchedFields, so values must follow
        /// MatchingFieldNames order. Nothing happens when the cache is off.
        /// </summary>
        public void AddToCacheTableRecord(string[] values)
        {
            AddToCacheTableRecordWithOnlyMatchedFields(values);
        }
        #endregion

        #region initialization
        /// <summary>
        /// The settings load first so they can serve as defaults. The ini file is webservice.ini in
        /// pathToConfig, or in the current directory when pathToConfig is empty. If IniParser
        /// throws FileNotFoundException, all five paths come from the application settings, and the
        /// connection string, key field and registration path keep their previous values.
        /// </summary>
        void BuildPaths(string tableName, bool useLog, string pathToConfig)
        {
            dataladder.Matching.ApplicationSettings.Load();
            var pathes = new List<string>();
            pathes.Add(pathToConfig);
            IniParser iniPath = null;
            try
            {
                if (string.IsNullOrEmpty(pathToConfig))
                    iniPath = (new IniParser(System.IO.Directory.GetCurrentDirectory() + "\\webservice.ini"));
                else
                    iniPath = (new IniParser(pathToConfig + "\\webservice.ini"));
            }
            catch (System.IO.FileNotFoundException)
            {
                _projectsPath = dataladder.Matching.ApplicationSettings.ProjectsPath;
                _appDataPath = dataladder.Matching.ApplicationSettings.DataPath;
                _appTempDataPath = dataladder.Matching.ApplicationSettings.TempDataPath;
                _accuPath = dataladder.Matching.ApplicationSettings.AccuPath;
                _geoPath = dataladder.Matching.ApplicationSettings.GeoCodePath;
            }

            if (iniPath != null)
            {
                pathes.Add("parser not null ");
                // An empty connection string is accepted at this point.
                _connectionString = iniPath.GetSetting("AppSettings", "connectionstring");
                if (string.IsNullOrEmpty(_connectionString))
                {
                }

                // _applyDmeSettings is initialised to true and assigned nowhere else in the class,
                // so the application settings paths are used. The other branch requires the three
                // ini keys and writes them back to the settings with a trailing backslash.
                if (!_applyDmeSettings)
                {
                    _projectsPath = iniPath.GetSetting("AppSettings", "projectsPath");
                    if (string.IsNullOrEmpty(_projectsPath))
                    {
                        throw new Exception("Project path not defined");
                    }

                    _appDataPath = iniPath.GetSetting("AppSettings", "dataPath");
                    if (string.IsNullOrEmpty(_appDataPath))
                    {
                        throw new Exception("Data path not defined");
                    }

                    _appTempDataPath = iniPath.GetSetting("AppSettings", "tempDataPath");
                    if (string.IsNullOrEmpty(_appTempDataPath))
                    {
                        throw new Exception("Temp data path not defined");
                    }
                    dataladder.Matching.ApplicationSettings.DataPath = _appDataPath + "\\";
                    dataladder.Matching.ApplicationSettings.TempDataPath = _appTempDataPath + "\\";
                }
                else
                {
                    _projectsPath = dataladder.Matching.ApplicationSettings.ProjectsPath;
                    _appDataPath = dataladder.Matching.ApplicationSettings.DataPath;
                    _appTempDataPath = dataladder.Matching.ApplicationSettings.TempDataPath;
                }

                // The address verification and geo paths are required whenever the ini file was
                // read, whichever branch ran above. A blank one throws out of the constructor.
                _accuPath = iniPath?.GetSetting("AppSettings", "accuPath");
                if (string.IsNullOrEmpty(_accuPath))
                {
                    throw new Exception("Address verification files path not defined");
                }

                _geoPath = iniPath.GetSetting("AppSettings", "geoPath");
                if (string.IsNullOrEmpty(_geoPath))
                {
                    throw new Exception("Geodata path not defined");
                }

                // The engine settings take these folders with a trailing backslash.
                dataladder.Matching.ApplicationSettings.AccuPath = _accuPath + "\\";
                dataladder.Matching.ApplicationSettings.GeoCodePath = _geoPath + "\\";

                // The key is looked up under the ini section "PkFieldName" by the name passed in,
                // which is the project name.
                _pkField = iniPath.GetSetting("PkFieldName", tableName);
                if (useLog)
                {
                    if (string.IsNullOrEmpty(_pkField))
                    {
                        throw new Exception("pKfield not defined");
                    }
                }
                // This assigns a static field, so the registration path read here applies to every
                // later wrapper.
                pathForRegistrationFile = iniPath.GetSetting("AppSettings", "pathForRegistrationFile");
            }



            // These are collected only for Pathes; a path left null appears as null.
            pathes.Add(_projectsPath);
            pathes.Add(_appDataPath);
            pathes.Add(_appTempDataPath);
            pathes.Add(_accuPath);
            pathes.Add(_geoPath);
            Pathes = pathes.ToArray();
        }



        #endregion
        public bool SearchInProgress { get; set; }
        #region DB Operations
        /// <summary>
        /// Insert Row in DB
        /// </summary>
        /// <param name="tableName">The name of the table</param>
        /// <param name="values">Arrays with the values</param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool InsertRecord(string tableName, string[] values,out string error)
        {
            // Builds one INSERT from the first TableFieldNames.Length - 1 names and values,
            // quoting every value as text and doubling apostrophes. With TableFieldNames {Name,
            // City, Id} and values {"O'Neil", "Rome"} it produces insert into T ( Name, City )
            // values ( 'O''Neil', 'Rome' ). Fewer values than that throw IndexOutOfRangeException,
            // caught below. The result is true only when the command ran without an exception.
            var result = false;

            error = "";
            try
            {
                var sb = new StringBuilder();
                sb.Append("insert into ");
                sb.AppendLine(tableName);
                sb.AppendLine("(");

                // The last name is left out of both lists; with a single name both lists are
                // empty.
                for (var i = 0; i < TableFieldNames.Length-1; i++)
                {
                    sb.Append(TableFieldNames[i]);
                    if (i < TableFieldNames.Length - 2)
                    {
                        sb.AppendLine(",");
                    }
                    else
                    {
                        sb.AppendLine("");
                    }

                }
                sb.AppendLine(")");
                sb.AppendLine("values");
                sb.AppendLine("(");

                for (var i = 0; i < TableFieldNames.Length - 1; i++)
                {
                    sb.Append("'");
                    sb.Append(escapeSqlValue(values[i])); 
                    sb.Append("'");
                    if (i < TableFieldNames.Length - 2)
                    {
                        sb.AppendLine(",");
                    }
                    else
                    {
                        sb.AppendLine("");
                    }

                }
                sb.AppendLine(")");

                executeCmd(sb.ToString());
                result = true;
            }
            catch (Exception e)
            {
                // Failures are returned in error and also appended to Errors with their stack
                // trace.
                error = e.Message;
                Errors += e.Message + Environment.NewLine + e.StackTrace + Environment.NewLine + Environment.NewLine;
            }
            return result;
        }

        public bool InsertRecord(string[] fieldNames, string[] values, out DataTable inserted, out string error)
        {
            // Inserts into the project's own table (_tableName) and ignores any caller table name.
            // Identifiers are wrapped in the helper's quote characters, and values are quoted
            // according to _tableFieldQuotesNeeded. The row is then read back with a SELECT that
            // matches every given field. inserted can therefore hold several rows when identical
            // rows already existed, and it stays null when anything failed.
            var result = false;
            error = "";
            inserted = null;
            try
            {
                var cmd = new StringBuilder();
                cmd.Append("insert into ");
                cmd.AppendLine(_tableName);
                cmd.AppendLine("(");

                for (var i = 0; i < fieldNames.Length; i++)
                {
                    // Reuses the project's database reader when it has one; otherwise builds a
                    // helper from the ini connection string.
                    var sqlHelper = _loadedSqlHelper == null ? new dataladder.Data.SqlDbHelper(_connectionString) : _loadedSqlHelper;
                    cmd.Append(sqlHelper.LeftIdentifierQuote);
                    cmd.Append(fieldNames[i]);
                    cmd.Append(sqlHelper.RightIdentifierQuote);
                    if (i < fieldNames.Length - 1)
                    {
                        cmd.AppendLine(",");
                    }
                    else
                    {
                        cmd.AppendLine("");
                    }
                }
                cmd.AppendLine(")");
                cmd.AppendLine("values");
                cmd.AppendLine("(");

                // The loop runs over values, so values may be shorter than fieldNames but not
                // longer. Each fieldNames entry used must be a key of the quoting map in
                // lowercase.
                for (var i = 0; i < values.Length; i++)
                {
                    if (_tableFieldQuotesNeeded[fieldNames[i].ToLower()])
                    {
                        cmd.Append("'");
                    }
                    cmd.Append(escapeSqlValue(values[i]));
                    if (_tableFieldQuotesNeeded[fieldNames[i].ToLower()])
                    {
                        cmd.Append("'");
                    }
                    if (i < values.Length - 1)
                    {
                        cmd.AppendLine(",");
                    }
                    else
                    {
                        cmd.AppendLine("");
                    }
                }
                cmd.AppendLine(")");

                executeCmd(cmd.ToString());

                // The read-back compares every field as quoted text, whatever its column type.
                var selectCmd = CreateSelectCommand(fieldNames, values);
                inserted = executeQueryCmd(selectCmd);
                result = true;
            }
            catch (Exception e)
            {
                error = e.Message;
                Errors += e.Message + Environment.NewLine + e.StackTrace + Environment.NewLine + Environment.NewLine;
            }
            return result;
        }

        private string CreateSelectCommand(string[] fieldNames, string[] values)
        {
            // Builds SELECT * with one equality per field/value pair, up to the shorter array's
            // length, each value in single quotes with apostrophes doubled. Fields {A, B} and
            // values {"1", "x"} give WHERE  qAq='1' AND qBq='x' ; where q stands for the helper's
            // identifier quotes. With zero pairs the text ends in WHERE ;.
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT * FROM ");
            sb.Append(_tableName);
            sb.Append(" WHERE ");

            int numberOfFields = (fieldNames.Length < values.Length) ? fieldNames.Length : values.Length;

            var sqlHelper = _loadedSqlHelper == null ? new dataladder.Data.SqlDbHelper(_connectionString) : _loadedSqlHelper;

            for (int i = 0; i < numberOfFields; i++)
            {
                string fieldName = sqlHelper.LeftIdentifierQuote + fieldNames[i] + sqlHelper.RightIdentifierQuote;
                sb.Append(" " + fieldName + "='" + escapeSqlValue(values[i]) + "' ");
                if (i < numberOfFields - 1) 
                    sb.Append("AND");
            }

            sb.Append(";");

            return sb.ToString();
        }

        /// <summary>
        /// Update the duplicate counters of a row in DB
        /// </summary>
        /// <param name="tableName">The name of the table</param>
        /// <param name="idPrimaryKey">key of the row</param>
        /// <param name="strongDuplicates"></param>
        /// <param name="duplicates"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool UpdateRecord(string tableName, long idPrimaryKey, int strongDuplicates, int duplicates, out string error)
        {
            // Sets the fixed columns StrongDuplicate and Duplicate on the row whose column id
            // equals idPrimaryKey. All three numbers are formatted unquoted, e.g. UPDATE T SET
            // StrongDuplicate=2, Duplicate=5 WHERE id=41;. The key column here is id, not
            // _pkField.
            var result = false;
            error = "";
            try
            {
                var cmd = string.Format("UPDATE {0} SET StrongDuplicate={1}, Duplicate={2} WHERE id={3};",
                    tableName, strongDuplicates, duplicates, idPrimaryKey);
                
                executeCmd(cmd);
                result = true;
            }
            catch (Exception e)
            {
                error = e.Message;
                Errors += e.Message + Environment.NewLine + e.StackTrace + Environment.NewLine + Environment.NewLine;
            }
            return result;
        }

        /// <summary>
        /// Update Row in DB
        /// </summary>
        /// <param name="values">Arrays with the values</param>
        /// <param name="id">key of primary values</param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool UpdateRecord(string tableName, string[] values, string id, out string error)
        {
            // Sets each TableFieldNames entry except the last to the value at the same index,
            // quoted per the map, and restricts by _pkField = id. The key value is quoted only
            // when its lowercase name is in quotesHashSet, meaning a char or date column. An int
            // key CustId with id 42 gives where CustId = 42, while a varchar key gives where
            // CustId = '42'. A null _pkField gets no quotes, because the set holds no null entry.
            var result = false;
            error = "";
            try
            {
                var sb = new StringBuilder();
                sb.Append("update ");
                sb.AppendLine(tableName);
                sb.Append(" set ");

                for (var i = 0; i < TableFieldNames.Length - 1; i++)
                {
                    sb.Append(TableFieldNames[i]);
                    sb.Append(" = ");
                    if (_tableFieldQuotesNeeded[TableFieldNames[i].ToLower()])
                    {
                        sb.Append("'");
                    }
                    sb.Append(escapeSqlValue(values[i]));
                    if (_tableFieldQuotesNeeded[TableFieldNames[i].ToLower()])
                    {
                        sb.Append("'");
                    }
                    if (i < TableFieldNames.Length - 2)
                    {
                        sb.AppendLine(",");
                    }
                    else
                    {
                        sb.AppendLine("");
                    }

                }
                sb.Append("where " + _pkField + " = ");

                if (quotesHashSet.Contains(_pkField?.ToLower()))
                {
                    sb.Append("'");
                    
                }
                sb.Append(escapeSqlValue(id));
                if (quotesHashSet.Contains(_pkField?.ToLower()))
                {
                    sb.Append("'");

                }
                executeCmd(sb.ToString());
                result = true;
            }
            catch (Exception e)
            {
                error = e.Message;
                Errors += e.Message + Environment.NewLine + e.StackTrace + Environment.NewLine + Environment.NewLine;
            }
            return result;
        }

        public bool DeleteRecord(string tableName, string id, out string error)
        {
            // Deletes by the same key rule as UpdateRecord: where _pkField = id, with the id
            // quoted only for char or date key columns and its apostrophes doubled. The caller's
            // table name is inserted as given.
            var result = false;
            error = "";
            try
            {
                var sb = new StringBuilder();
                sb.Append("delete from ");
                sb.AppendLine(tableName);
                sb.AppendLine("where " + _pkField + " = ");

                if (quotesHashSet.Contains(_pkField?.ToLower()))
                {
                    sb.Append("'");

                }
                sb.Append(escapeSqlValue(id));
                if (quotesHashSet.Contains(_pkField?.ToLower()))
                {
                    sb.Append("'");

                }
                executeCmd(sb.ToString());
                result = true;
            }
            catch (Exception e)
            {
                error = e.Message;
                Errors += e.Message + Environment.NewLine + e.StackTrace + Environment.NewLine + Environment.NewLine;
            }
            return result;
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal: O'Neil becomes
        /// O''Neil. Null stays null, and StringBuilder.Append of a null string adds nothing. A null
        /// value therefore becomes '' where it is quoted and empty text where it is not.
        /// </summary>
        static string escapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Statements without results go through the same query path, and the returned table is
        /// discarded.
        /// </summary>
        void executeCmd(string cmd)
        {
            executeQueryCmd(cmd);
        }

        /// <summary>
        /// Opens a connection for each command, runs it through SelectData, disconnects and returns
        /// the table SelectData produced.
        /// </summary>
        DataTable executeQueryCmd(string cmd)
        {
            DataTable table = null;
            var sqlHelper = _loadedSqlHelper == null ? new dataladder.Data.SqlDbHelper(_connectionString) : _loadedSqlHelper;
            string errorMessage;
            sqlHelper.Connect(out errorMessage);
            table = sqlHelper.SelectData(cmd);

            sqlHelper.Disconnect();
            return table;
        }

        /// <summary>
        /// Reads the rows of cmd into an OnDriveTable named dataSourceName under importedDataPath,
        /// with no row limit. When the project's own database reader exists it is reused, and the
        /// connectionString argument is ignored.
        /// </summary>
        public dataladder.Data.OnDriveTable GetImportedTableFromSQL(string connectionString, string cmd, string dataSourceName)
        {
            string error;
            var sqlHelper = _loadedSqlHelper == null ? new dataladder.Data.SqlDbHelper(connectionString) : _loadedSqlHelper;
            var configuration = sqlHelper.GetConfiguration();
            configuration.SelectCmd = cmd;
            sqlHelper.SetConfiguration(configuration);
            sqlHelper.ReadTable(configuration, true);

            var readerToVariable = new dataladder.Data.ReaderToVariableTableConvertor();
            var result = readerToVariable.Copy(sqlHelper, importedDataPath, dataSourceName, out error,
                CancellationToken.None, null, int.MaxValue, null);
            return result;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Remove all remaining files in imported, temp and result directories.
        /// This call should be done on startup. If it's called while a matching operation is in progress on the same folders, the matching operation
        /// is expected to fail.
        /// </summary>
        public static void RemoveRemainedFiles()
        {
            dataladder.IO.IOHelper.RemoveAllFiles(importedDataPath);
            dataladder.IO.IOHelper.RemoveAllFiles(tempDataPath);
            dataladder.IO.IOHelper.RemoveAllFiles(resultsDataPath);
        }

        /// <summary>
        /// Inputs values and finds matches for them.
        /// </summary>
        /// <param name="values">matching fields' values concatenated in a "table single row".</param>
        /// <param name="records">the maximum count of returned match records</param>
        public dataladder.Data.InMemoryTable FindMatches(string[] values,int records, bool withServiceInfo = true)
        {
            return FindMatches("",values,records, withServiceInfo);
        }

        public dataladder.Data.InMemoryTable FindMatches(string tableName, string[] values, int records, bool withServiceInfo = true)
        {
            // Searches the primary engine with its search source rejected. When the cache is on it
            // also searches matchEngine2, whose search source is index 2. The primary results are
            // unsorted and the cache rows are appended by column position, so both tables must
            // share their layout. The whole table is then re-sorted by FinalResultRowsComparator:
            // higher total confidence in column 12 first, ties broken by ascending column 5 and
            // then column 7.
            var results = FindMatchesParameter(findMatchesTemp, tableName, values, records, dataSourceSearchIndex, resultsTable);
            if (UseCacheTable)
            {
                var results2 = FindMatchesParameter(findMatchesCached, tableName, values, records, dataSourceCacheIndex, resultsTable2);
                results.UnSort();
                AddInMemoryTable(results, results2);
                var comparator = new FinalResultRowsComparator(results);
                results.Sort(comparator);
            }

            // Builds the slim output: Score, Data Source Name and Record columns plus the
            // project's transformed fields, narrowed to wantedFields when that list is non-empty.
            // All other service columns are dropped.
            if (!withServiceInfo)
            {
                string[] names = results.GetColumnNames();
                string scoreName = names.FirstOrDefault(s => s.ToUpper().Equals("SCORE"));
                string[] sourceNames = projectInfo[0].InputTable.GetColumnNames();
                string[] fldNames = projectInfo[0].TransformedValuesTable.GetColumnNames();
                string[] projFieldNames = fldNames;
                if (wantedFields != null && wantedFields.Count > 0)
                    projFieldNames = fldNames.Where(col => wantedFields.Contains(col)).ToArray();
                dataladder.Data.InMemoryTable finalResult = new dataladder.Data.InMemoryTable("Results", false, false, 0, true);
                string scoreColumnName = "Score";
                string dataSourceNameColumnName = "Data Source Name";
                string recordColumnName = "Record";

                finalResult.AddField(scoreColumnName, dataladder.Data.OnDriveTable.StorageDataType._TEXT);
                finalResult.AddField(dataSourceNameColumnName, dataladder.Data.OnDriveTable.StorageDataType._TEXT);
                finalResult.AddField(recordColumnName, dataladder.Data.OnDriveTable.StorageDataType._TEXT);
                finalResult.AddFields(projFieldNames);

                for (int i = 0; i < results.RecordCount; i++)
                {
                    for (int j = 0; j < results.ColumnCount; j++)
                    {
                        string colName = results.GetColumnName(j);
                        if (colName.ToUpper().Equals("SCORE"))
                        {
                            string originalStr = results.GetData(i, j).ToString();
                            double value;
                            if (double.TryParse(originalStr, out value))
                            {
                                // The score is truncated, not rounded, to two decimals and padded
                                // to six characters. For 87.456: times 100 is 8745.6, truncated to
                                // 8745, giving 87.45, shown as " 87.45". A score of 0.987 is shown
                                // as " 00.98".
                                var valueTrunc = (Math.Truncate(value * 100) / 100);
                                var txtInCents = string.Format("{0,6:00.00}", valueTrunc);
                                finalResult.SetData(txtInCents, i, scoreColumnName);
                            }
                            else
                            {
                                // A score that does not parse as a double is shown as "-".
                                finalResult.SetData("-", i, scoreColumnName);
                            }
                        }
                        else if (colName.Equals(dataSourceNameColumnName) || colName.Equals(recordColumnName))
                        {
                            // These two service columns are copied as text.
                            object cellData = results.GetData(i, j);
                            finalResult.SetData(cellData.ToString(), i, colName);
                        }
                        else
                        {
                            // The remaining columns are copied only when they are one of the
                            // selected project fields, and they keep their stored value.
                            if (projFieldNames.Contains(colName))
                            {
                                finalResult.SetData(results.GetData(i, j), i, colName);
                            }
                        }
                    }
                }
                return finalResult;
            }
            else
                return results;
        }

        public dataladder.Data.InMemoryTable GetUnitedTable()
        {
            // Returns a copy of the main input table, with the cached records appended by position
            // when the cache is on.
            var mainTable = GetMainTable();
            if (UseCacheTable)
            {
                var cachedTable = GetCachedTable();
                AddInMemoryTable(mainTable,cachedTable);
            }
            return mainTable;
        }

        public dataladder.Data.InMemoryTable GetMainTable()
        {

            return ConvertFromOnDriveToInMemory("Copy of Main Table", projectInfo[0].InputTable);

        }

        public dataladder.Data.InMemoryTable GetCachedTable()
        {

            // Requires the cache to be enabled; otherwise dataSourceInfoCached is null.
            return ConvertFromOnDriveToInMemory("Copy of Cached Table", dataSourceInfoCached.InputTable);

        }

        public dataladder.Data.InMemoryTable ConvertFromOnDriveToInMemory(string name, dataladder.Data.OnDriveTable table)
        {
            // Creates an in-memory table with the same column names and copies every row by column
            // position.
            var tableCopy = new dataladder.Data.InMemoryTable(name, false, false, 0, true);
            tableCopy.AddFields(table.GetColumnNames());

            AddInMemoryTable(tableCopy, table);
            return tableCopy;
        }

        public bool IsInputDataColumn(string columnName)
        {
            // Checks against the main source's raw input columns, not its transformed ones.
            return projectInfo[0].InputTable.GetColumnNames().Contains(columnName);
        }


        void AddInMemoryTable(dataladder.Data.InMemoryTable result, dataladder.XtraGridHelper.IContainer2CoordsMapper added)
        {
            // Appends each added row after result's existing rows, copying only columns whose
            // index exists in result. With 5 result columns and 7 added ones, columns 5 and 6 are
            // dropped. Column names are not compared.
            int startRecord = result.RecordCount;
            for (int i = 0; i < added.RecordCount; i++)
            {
                for (int j = 0; j < added.ColumnCount; j++)
                {
                    if (j < result.ColumnCount)
                    {
                        result.SetData(added.GetData(i, j), startRecord + i, j);
                    }
                }
            }
        }

        /// <summary>
        /// Signature shared by findMatchesTemp and findMatchesCached, so FindMatchesParameter runs
        /// the same grouping and filtering for either engine.
        /// </summary>
        delegate dataladder.Data.ITable2CoordsMapper FindMatchesDelegate(string[] values, int records);

        /// <summary>
        /// Inputs values and finds matches for them.
        /// </summary>
        /// <param name="values">matching fields' values concatenated in a "table single row".</param>
        /// <param name="records">the maximum count of returned match records</param>
        dataladder.Data.InMemoryTable FindMatchesParameter(FindMatchesDelegate findDelegate, string tableName, string[] values, int records, int rejectedSource, dataladder.Data.InMemoryTable results)
        {

            // Every search rewrites the shared single-row table and engine state, so the whole run
            // happens under lock(this) with searchInProgress raised. The finally block clears the
            // flag even when matching throws. rejectedSource is the search source index whose own
            // rows unifyResults drops. The passed-in results table is disposed and replaced by a
            // new one.
            lock (this)
            {
                while (searchInProgress)
                {
                    Thread.Sleep(10);
                }
                searchInProgress = true;

                try
                {
                    dataladder.Data.ITable2CoordsMapper tmpResults = findDelegate.Invoke(values, records);
                    HashSet<int> mixedInputRecords;
                    // Finds the groups whose members were matched by different input records, and
                    // the indexes of those input records.
                    var groupsWithMixedInputRecords = determineGroupsWithMixedInputRecords(values, records, tmpResults, rejectedSource, out mixedInputRecords);
                    string[] combinedColNames = tmpResults.GetColumnNames();

                    dataladder.Data.InMemoryTable combinedResults = new dataladder.Data.InMemoryTable("AllGroupsResult", false, false, 0, true); // true - make memory only
                    combinedResults.AddFields(combinedColNames);

                    // First copy the values that were matched to the main (entire) record
                    copyTmpToUnifiedResults(tmpResults, groupsWithMixedInputRecords, combinedResults);
                    // The mixed groups were left out of the first copy. Clearing the set lets each
                    // single-record rerun copy all of its groups.
                    groupsWithMixedInputRecords.Clear();

                    // Determine the input record index which matched each record in the groups with mixed input records
                    foreach (int groupIndex in mixedInputRecords)
                    {
                        string[] wholeParams = new string[MatchingFieldNames.Length];
                        int colIndex = groupIndex * MatchingFieldNames.Length;

                        // Go over all matching fields and copy their values into wholeParams
                        for (int i = 0; i < MatchingFieldNames.Length; i++)
                        {
                            wholeParams[i] = values[colIndex++];
                        }
                        tmpResults = findDelegate.Invoke(wholeParams, records);
                        copyTmpToUnifiedResults(tmpResults, groupsWithMixedInputRecords, combinedResults, groupIndex);
                    }

                    // Drops the search source's rows and, when the log is used, deleted or
                    // superseded rows.
                    unifyResults(combinedResults, rejectedSource, ref results);
                }

                finally
                {
                    searchInProgress = false;
                }
            }
            // Sorting happens outside the lock, on the new table: higher column 12 first, then
            // ascending columns 5 and 7.
            dataladder.Data.RowsComparator comparator = new FinalResultRowsComparator(results);
            results.Sort(comparator);
            return results;
        }

        /// <summary>
        /// Writes every cell as its column index, a dot and its value, tab-separated, one console
        /// line per row.
        /// </summary>
        private static void PrintTable(dataladder.Data.ITable2CoordsMapper tmpResults)
        {
            // Print final results
            for (int i = 0; i < tmpResults.RecordCount; i++)
            {
                for (int j = 0; j < tmpResults.ColumnCount; j++)
                {
                    Console.Write($"{j}.{tmpResults.GetData(i, j)}\t");
                }
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Appends the mapper's rows after result's existing rows, matching columns by name rather
        /// than by position as AddInMemoryTable does.
        /// </summary>
        private static void FillTable(dataladder.Data.ITable2CoordsMapper mapper, dataladder.Data.InMemoryTable result)
        {
            int startRecord = result.RecordCount;
            for (int i = 0; i < mapper.RecordCount; i++)
            {
                for (int j = 0; j < mapper.ColumnCount; j++)
                {
                    object val;
                    string colName = mapper.GetColumnName(j);
                    val = mapper.GetData(i, colName);

                    result.SetData(val, startRecord, colName);
                }
                startRecord++;
            }

        }


        static void copyTmpToUnifiedResults(dataladder.Data.ITable2CoordsMapper tmpResults,
            HashSet<int> groupsWithMixedInputRecords, dataladder.Data.InMemoryTable allGroupsResultTable, int inputRecordIndex = -1)
        {
            // Appends the rows of tmpResults whose group id (column 1) is not in
            // groupsWithMixedInputRecords, rewriting column 1 starting from the last group id
            // already in the target. Trace with an empty target and source ids 1, 1, 2:
            // groupIdentifier starts at 0. The first row gets 1 and groupIdentifier becomes 1; the
            // second keeps 1; the third sees id 2 and gets 2. A later call on that target with ids
            // 1, 1 starts from 2 and writes 3, 3.
            int startRecord = allGroupsResultTable.RecordCount;
            int groupIdentifier;
            if (allGroupsResultTable.RecordCount > 0)
            {
                // The cast requires column 1 of the target to hold a boxed int.
                groupIdentifier = 
                    (int)allGroupsResultTable.GetData(allGroupsResultTable.RecordCount - 1, 1);
            }
            else
            {
                groupIdentifier = 0;
            }
            int groupId = -1;
            for (int i = 0; i < tmpResults.RecordCount; i++)
            {
                int id = (int)tmpResults.GetData(i, 1);
                if (i == 0)
                {
                    groupId = groupIdentifier + 1;
                }
                if (groupsWithMixedInputRecords.Contains(id))
                {
                    
                }
                else
                {
                    if (id != groupIdentifier)
                    {
                        groupId = groupIdentifier + 1;
                        groupIdentifier = id;
                    }
                    for (int j = 0; j < tmpResults.ColumnCount; j++)
                    {
                        object val;
                        // On reruns, column 7 records the input record index the rows were matched
                        // for. determineGroupsWithMixedInputRecords reads column 7 as the input
                        // record of non-search rows.
                        if (j == 7 && inputRecordIndex != -1)
                        {
                            val = inputRecordIndex;
                        }
                        else if (j == 1)
                        {
                            val = groupId;
                        }
                        else
                        {
                            val = tmpResults.GetData(i, j);
                        }
                        allGroupsResultTable.SetData(val, startRecord, j);
                    }
                    startRecord++; 
                }
            }
        }

        /// <summary>
        /// Determines which groups have mixed input records
        /// </summary>
        /// <param name="values"></param>
        /// <param name="records"></param>
        /// <param name="tmpResults"></param>
        /// <param name="searchSourceIndex">the index of the search records' data source in the engine that made tmpResults</param>
        /// <param name="mixedInputRecords"></param>
        /// <returns></returns>
        private HashSet<int> determineGroupsWithMixedInputRecords(string[] values, int records, dataladder.Data.ITable2CoordsMapper tmpResults, 
            int searchSourceIndex, out HashSet<int> mixedInputRecords)
        {
            // For each result row, the input record index is column 5 when the row's source
            // (column 3) is the search source, and column 7 otherwise. Distinct indexes are
            // collected per group id (column 1), and a group with two or more is mixed. Example:
            // group 4 holds a search row with column 5 = 0 and a project row with column 7 = 1.
            // Group 4 is then returned, and 0 and 1 go into mixedInputRecords.
            HashSet<int> groupsWithMixedInputRecords = new HashSet<int>(); // Group identifiers
            mixedInputRecords = new HashSet<int>(); // input records that matched a second record in the group
            Dictionary<int, List<int>> mapGroupIdToInputRecordIndexes = new Dictionary<int, List<int>>();
            // Go over all matching fields and set the input record index for all the groups
            // Groups with mixed input records will be processed one more time
            for (int i = 0; i < tmpResults.RecordCount; i++)
            {
                int datasourceIndex = (int)tmpResults.GetData(i, 3);
                int groupId = (int)tmpResults.GetData(i, 1);
                int inputRecIndex;
                if (datasourceIndex == searchSourceIndex)
                {
                    inputRecIndex = (int)tmpResults.GetData(i, 5); 
                }
                else
                {
                    inputRecIndex = (int)tmpResults.GetData(i, 7); 
                }

                List<int> inputRecordIndexes;
                if (!mapGroupIdToInputRecordIndexes.TryGetValue(groupId, out inputRecordIndexes))
                {
                    inputRecordIndexes = new List<int>();
                    mapGroupIdToInputRecordIndexes.Add(groupId, inputRecordIndexes);
                }

                if (!inputRecordIndexes.Contains(inputRecIndex))
                {
                    inputRecordIndexes.Add(inputRecIndex);
                }
            }

            // Find groups with more than one input record
            foreach (KeyValuePair<int, List<int>> kvp in mapGroupIdToInputRecordIndexes)
            {
                List<int> inputRecIndexes = kvp.Value;
                if (inputRecIndexes.Count > 1)
                {
                    int groupId = kvp.Key;
                    groupsWithMixedInputRecords.Add(groupId);
                    // Group has more than one input record, add all the input record indexes to the 
                    // collection of input record indexes that need to be processed again 
                    for (int i = 0; i < inputRecIndexes.Count; i++)
                    {
                        int inputRecIndex = inputRecIndexes[i];
                        mixedInputRecords.Add(inputRecIndex);
                    }
                }
            }

            return groupsWithMixedInputRecords;
        }

        private dataladder.Data.ITable2CoordsMapper findMatchesTemp(string[] values, int records)
        {
           

            // Order matters here. The single-row table is cleared and refilled, transformed again
            // when enabled, the log is refreshed and the threshold applied; only then is the
            // search source reindexed and matched. Value i goes to row i / n, field i % n. With
            // two matching fields, {a, b, c, d} fill row 0 with a, b and row 1 with c, d. The
            // method returns the engine's FinalScoresGroupsTable, read right after
            // ProcessFinalResults.
            dataSourceInfoSearchRecord.InputTable.MakeWritable();
            dataSourceInfoSearchRecord.InputTable.Clear(true);
            for (int i = 0; i < values.Length; i++)
            {
                var row = i / MatchingFieldNames.Length;
                dataSourceInfoSearchRecord.InputTable.SetData(values[i], row, MatchingFieldNames[(i % MatchingFieldNames.Length)]);
            }

            if (doTransformation)
            {
                dataSourceInfoSearchRecord.DiagramGenerator.DiagramVariableTableHelper.Processed = false;
                dataSourceInfoSearchRecord.RunTransformation();
            }

            if (useLog)
            {
                // The log is re-imported on every search, keeping for each key its newest change
                // after loadTime, and the log source's table is swapped for it.
                importedLogTable = importLogTable();
                dataSourceInfoLog.InputTable.ReplaceWith(importedLogTable, FileAccess.ReadWrite, FileShare.Read, false);
                dataSourceInfoLog.InputTable.MakeReadOnlyShareable();
            }
            // Set by SetThreshold: every criterion of the first definition list becomes fuzzy at
            // _level. Unlike the private SetThreshold overload, this does not call DoIndex.
            if (FloatThreshold)
            {
                if (matchEngine.MultipleMatchDefinitionsManager != null
                    && matchEngine.MultipleMatchDefinitionsManager.Count>0)
                {
                    var matchCriteriaList = matchEngine.MultipleMatchDefinitionsManager[0];
                    for (int i = 0; i < matchCriteriaList.Count; i++)
                    {
                        matchCriteriaList[i].Fuzzy = true;
                        matchCriteriaList[i].Level = _level;
                    }
                }

            }

            // Only the search source is reindexed; the project sources keep the index built in
            // initializeMatchingEngine.
            matchEngine.ReindexSingleDataSource(dataSourceSearchIndex);
            matchEngine.LoadAllInMemory = true;
            matchEngine.DoMatch(records, false);
            matchEngine.ProcessFinalResults(false);
            return matchEngine.FinalScoresGroupsTable;
        }

        /// <summary>
        /// Only records the level; findMatchesTemp and findMatchesCached apply it on their next
        /// search. SampleService passes low / 100.0, so 85 becomes 0.85.
        /// </summary>
        public void SetThreshold(double level)
        {
            FloatThreshold = true;
            _level = level;
        }

        private void SetThreshold(dataladder.Matching.MatchEngine matchEngine, double? level)
        {
            // Applies a level at once to the first definition list and reindexes with DoIndex. A
            // null engine or level, or no definition lists, leave everything unchanged.
            if (matchEngine == null) return;
            if (level != null)
            {
                if (matchEngine.MultipleMatchDefinitionsManager != null && matchEngine.MultipleMatchDefinitionsManager.Count > 0)
                {
                    var matchCriteriaList = matchEngine.MultipleMatchDefinitionsManager[0];
                    for (int i = 0; i < matchCriteriaList.Count; i++)
                    {
                        matchCriteriaList[i].Fuzzy = true;
                        matchCriteriaList[i].Level = level.Value;
                    }
                    matchEngine.DoIndex();
                }
            }
        }
        #region cached arguments
        public void AddToCacheTableRecordWithOnlyMatchedFields(string[] values)
        {
            // Writes one cached record and reindexes matchEngine2's cached source (index 1). Value
            // i goes to field i % n of the same row, so values beyond the first n overwrite
            // earlier ones. countCachedRows starts at 0, so the first record replaces the empty
            // placeholder row that PrepareCachedDataSource wrote at row 0.
            if (!UseCacheTable) return;

            dataSourceInfoCached.InputTable.MakeWritable();

            var cachedRecord = countCachedRows++;
            for (int i = 0; i < values.Length; i++)
            {
                dataSourceInfoCached.InputTable.SetData(values[i], cachedRecord, MatchingFieldNames[i % MatchingFieldNames.Length]);
            }

            if (doTransformation)
            {
                dataSourceInfoCached.DiagramGenerator.DiagramVariableTableHelper.Processed = false;
                dataSourceInfoCached.RunTransformation();
            }

            matchEngine2.ReindexSingleDataSource(1); //the cached table
        }

        public void AddToCacheTableRecord(DataTable table)
        {
            // Caches only the first row of table, copying the columns whose names exist in the
            // cached table. An empty table throws IndexOutOfRangeException from Rows[0].
            if (!UseCacheTable) return;

            dataSourceInfoCached.InputTable.MakeWritable();

            var columns = dataSourceInfoCached.InputTable.GetColumnNames();
            var wantedValues = new List<string>();
            int cachedRecord;
            DataRow row;
            bool fieldIsSet;

            // wantedValues holds the column names of table, in order.
            for (int i = 0; i < table.Columns.Count; i++)
            {
                wantedValues.Add(table.Columns[i].ColumnName);
            }

            cachedRecord = countCachedRows++;
            row = table.Rows[0];
            fieldIsSet = false;
            for (int i = 0; i < table.Columns.Count; i++)
            {
                if (columns.Contains(wantedValues[i]))
                {
                    dataSourceInfoCached.InputTable.SetData(row[wantedValues[i]].ToString(), cachedRecord, wantedValues[i]);
                    fieldIsSet = true;
                }
            }

            // add at least field - usually first from originals, if there aren't any interested fields
            if (!fieldIsSet) dataSourceInfoCached.InputTable.SetData(null, cachedRecord, 0);

            if (doTransformation)
            {
                dataSourceInfoCached.DiagramGenerator.DiagramVariableTableHelper.Processed = false;
                dataSourceInfoCached.RunTransformation();
            }

            matchEngine2.ReindexSingleDataSource(1); //the cached table
        }

        /// <summary>
        /// Inputs values and finds matches for them.
        /// </summary>
        /// <param name="matchValues">matching fields' values concatenated with records.</param>
        /// <param name="records">the maximum count of returned match records</param>
        dataladder.Data.ITable2CoordsMapper findMatchesCached(string[] matchValues, int records)
        {

            // Same steps as findMatchesTemp, run on matchEngine2 and without the log refresh.
            // Refilling the shared single-row table also changes the primary engine's search
            // source. Source 2 is then reindexed and matched.
            dataSourceInfoSearchRecord.InputTable.MakeWritable();
            dataSourceInfoSearchRecord.InputTable.Clear(true);
            for (int i = 0; i < matchValues.Length; i++)
            {
                var row = i / MatchingFieldNames.Length;
                dataSourceInfoSearchRecord.InputTable.SetData(matchValues[i], row, MatchingFieldNames[(i % MatchingFieldNames.Length)]);
            }

            if (doTransformation)
            {
                dataSourceInfoSearchRecord.DiagramGenerator.DiagramVariableTableHelper.Processed = false;
                dataSourceInfoSearchRecord.RunTransformation();
            }

            if (FloatThreshold)
            {
                if (matchEngine2.MultipleMatchDefinitionsManager != null
                    && matchEngine2.MultipleMatchDefinitionsManager.Count > 0)
                {
                    var matchCriteriaList = matchEngine2.MultipleMatchDefinitionsManager[0];
                    for (int i = 0; i < matchCriteriaList.Count; i++)
                    {
                        matchCriteriaList[i].Fuzzy = true;
                        matchCriteriaList[i].Level = _level;
                    }
                }

            }

            matchEngine2.ReindexSingleDataSource(dataSourceCacheIndex);
            matchEngine2.LoadAllInMemory = true;
            matchEngine2.DoMatch(records, false);
            matchEngine2.ProcessFinalResults(false);
            return matchEngine2.FinalScoresGroupsTable;
        }

        #endregion

        protected virtual dataladder.Matching.MatchEngine initializeMatchingEngine()
        {
            // Builds the primary engine. It loads the project (only one source allowed), refreshes
            // and transforms the main source, and creates the search source and, with useLog, the
            // log source. It maps each criterion's main-source field onto them, indexes, pairs
            // every project source with the search source and runs an initial match limited to 3.
            // It ends by deriving TableFieldNames and the SQL quoting map. The EngineWrapperFewDs
            // override accepts several project sources.
            projectInfo = new dataladder.Matching.Project.ProjectInfo(null, null, null);
            var projectFileName = System.IO.Path.Combine(_projectsPath, _projectName + ".dmeproj");
            projectInfo.Load(projectFileName, true, false);

            if (projectInfo.DataSourceCount > 1)
            {
                throw new Exception("This example supports only one data source in the project.");
            }

            var mainDataSourceInfo = projectInfo[0];
            
            _tableName = mainDataSourceInfo.InputTable.Name;
            // A database-backed main source supplies both the SQL table name and the helper that
            // every SQL method reuses.
            if (mainDataSourceInfo.Reader is dataladder.Data.DbHelper)
            {
                _loadedSqlHelper = mainDataSourceInfo.Reader as dataladder.Data.DbHelper;
                _tableName = _loadedSqlHelper.OriginalTableName;
            }
            string error;
            mainDataSourceInfo.Refresh(projectInfo.DataPath, System.IO.Path.Combine(projectInfo.DataPath, "uncomplete"), out error);
            mainDataSourceInfo.CreateDiagram(0, false);
            mainDataSourceInfo.RunTransformation();

            dataSourceInfoSearchRecord = new dataladder.Matching.Project.DataSourceInfo(null, new dataladder.AddressVerification.AddressVerificationSettings());
            dataSourceInfoLog = new dataladder.Matching.Project.DataSourceInfo(null, new dataladder.AddressVerification.AddressVerificationSettings());

            // The previous single-row table is released before a new one is created under the same
            // name.
            if (singleRowTable != null)
            {
                singleRowTable.Dispose();
            }
            // This also sets MatchingFieldNames, which the loop below and every later search rely
            // on.
            singleRowTable = createSingleRowTableAndDetermineFieldNames(projectInfo);


            for (int i = 0; i < MatchingFieldNames.Length; i++)
            {
                string fieldName = MatchingFieldNames[i];
                // Each matching field gets the fixed seed text, so the search table starts with
                // one full row.
                singleRowTable.SetData("zzzzzzzzz", 0, fieldName);
            }
            if (useLog)
            {
                singleRowTable.SetData(singleRowOriginal, 0, "ACTION");
            }
            // The search source is appended after the project source and the log source after it,
            // which fixes the indexes computed below.
            dataSourceInfoSearchRecord.InputTable = singleRowTable;
            projectInfo.Add(dataSourceInfoSearchRecord);

            if (useLog)
            {
                dataSourceInfoLog.InputTable = this.importedLogTable;
                projectInfo.Add(dataSourceInfoLog);
            }

            if (doTransformation)
            {
                // The search and log sources get the main source's column transformations, so
                // query values are transformed the same way as the project data. The log source
                // copies the list, but no diagram is created for it here.
                dataSourceInfoSearchRecord.ColumnTransformationList.Copy(mainDataSourceInfo.ColumnTransformationList);
                dataSourceInfoSearchRecord.CreateDiagram(0, false);
                dataSourceInfoSearchRecord.RunTransformation();

                if (useLog)
                {
                    dataSourceInfoLog.ColumnTransformationList.Copy(mainDataSourceInfo.ColumnTransformationList);
                }
            }

            // user may set criteria on their liking since the matching will not be interactive
            var matcheDefinitionBuilder = projectInfo.MatchDefinitionBuilder;

            var multipleDefinitionsManager = matcheDefinitionBuilder.MultipleMatchDefinitionsManager;

            var sourceName = projectInfo[0].InputTable.Name;
            
            
            // For each criterion mapped to a field of the main source, the same field name is
            // mapped for the search source and, with useLog, for the log source. Criteria not
            // mapped to the main source are left unchanged.
            for (int i = 0; i < multipleDefinitionsManager.Count; i++)
            {
                var criteriaList = multipleDefinitionsManager[i];
                for (int j = 0; j < criteriaList.Count; j++)
                {
                    var criterion = criteriaList[j];
                    bool found;
                    string mappedMatchFieldName = criterion.GetMappedFieldName(sourceName, out found);
                    if (found)
                    {
                        criterion.MapField(dataSourceNameSingleRow, mappedMatchFieldName);
                        if (useLog)
                        {
                            criterion.MapField(dataSourceNameLog, mappedMatchFieldName);
                        }
                    }
                }
            }
            matcheDefinitionBuilder.InitialMapping();

            var matchEngine = projectInfo.CreateMatchEngine();
            matchEngine.AllRecordsInGroupMustBeSimilar = false;
            matchEngine.DataSourceIndexPairList?.Clear();
            matchEngine.DoIndex();

            // The search index follows the project sources and precedes the log. One project
            // source gives 1 either way, with the log at 2.
            dataSourceSearchIndex = projectInfo.DataSourceCount - (useLog ? 2 : 1);
            // Each project source is compared only with the search source, not with the other
            // project sources.
            for (int i=0; i<dataSourceSearchIndex; i++)
            {
                matchEngine.AddPairToMatchList(i, dataSourceSearchIndex);
            }

            if (useLog)
            {
                // The search row is also compared with the log source, so recent changes appear in
                // results.
                matchEngine.AddPairToMatchList(dataSourceSearchIndex, dataSourceSearchIndex + 1);
            }

            // Only the main source (index 0) is declared cached to the engine.
            cachedDatasetIndexes.Clear();
            cachedDatasetIndexes.Add(0);
            matchEngine.SetCachedDataSources(cachedDatasetIndexes);
            
            matchEngine.LoadAllInMemory = true;
            matchEngine.DoMatch(3, false);
            matchEngine.ProcessFinalResults(false);

            
            var fieldNamesToReturn = new List<string>();

            // Collects the main table's field names from the mapped-field rows, trimmed and
            // without empties. The array allocated here is replaced at the end.
            TableFieldNames = new string[matcheDefinitionBuilder.AvailableFields.MappedFieldsRowList.Count];
            for (int i = 0; i < matcheDefinitionBuilder.AvailableFields.MappedFieldsRowList.Count; i++)
            {
                var mappedFieldsRow = matcheDefinitionBuilder.AvailableFields.MappedFieldsRowList[i];
                var field = mappedFieldsRow[_tableName];
                
                if (field != null)
                {
                    string toreturn = field.FieldName.Trim();
                    if (!string.IsNullOrEmpty(toreturn))
                    {
                        fieldNamesToReturn.Add(toreturn);
                    }
                }
            }
            TableFieldNames = fieldNamesToReturn.ToArray();
            // Needs TableFieldNames and the connection string, so it runs last.
            DetermineSqlFieldTypes();
            return matchEngine;
        }

        private dataladder.Matching.MatchEngine initializeMatchingEngine2()
        {
            // Builds the cache engine from a fresh load of the project, saved as "Cached table for
            // <project>" in the projects folder. The sources end up as 0 project, 1 cached table
            // and 2 the shared search source. Only the pair 1–2 is matched, so results come from
            // cached records alone. It relies on initializeMatchingEngine having run, since it
            // reuses dataSourceInfoSearchRecord and reads column names from the primary
            // projectInfo.
            var projectInfo = new dataladder.Matching.Project.ProjectInfo(null, null, null);
            projectInfo.Load(_projectsPath + "\\" + _projectName + ".dmeproj", false, false);

            if (projectInfo.DataSourceCount > 1)
            {
                throw new Exception("this example supports only one data source in the project.");
            }

            var mainDataSourceInfo = projectInfo[0];

            var cachedName = "Cached table for " + _projectName;
            projectInfo.ProjectName = cachedName;
            projectInfo.Save(_projectsPath + "\\" + cachedName, true);

            // Reads columns from the primary project, not from the local copy loaded above.
            PrepareCachedDataSource(mainDataSourceInfo);

            projectInfo.Add(dataSourceInfoCached);
            projectInfo.Add(dataSourceInfoSearchRecord);

            // user may set criteria on their liking since the matching will not be interactive
            var matcheDefinitionBuilder2 = projectInfo.MatchDefinitionBuilder;

            var multipleDefinitionsManager = projectInfo.MatchDefinitionBuilder.MultipleMatchDefinitionsManager;

            var sourceName = projectInfo[0].InputTable.Name;
            for (int i = 0; i < multipleDefinitionsManager.Count; i++)
            {
                var criteriaList = multipleDefinitionsManager[i];
                for (int j = 0; j < criteriaList.Count; j++)
                {
                    var criterion = criteriaList[j];
                    bool found;
                    string mappedMatchFieldName = criterion.GetMappedFieldName(sourceName, out found);
                    if (found)
                    {
                        criterion.MapField(dataSourceNameSingleRow, mappedMatchFieldName);
                        // The cached table is mapped under dataSourceNameCached, which is also its
                        // OnDriveTable name.
                        criterion.MapField(dataSourceNameCached, mappedMatchFieldName);
                        if (useLog)
                        {
                            criterion.MapField(dataSourceNameLog, mappedMatchFieldName);
                        }
                    }
                }
            }
            matcheDefinitionBuilder2.InitialMapping();

            var matchEngine2 = projectInfo.CreateMatchEngine();
            matchEngine2.AllRecordsInGroupMustBeSimilar = false;
            matchEngine2.DataSourceIndexPairList?.Clear();
            matchEngine2.DoIndex();

            dataSourceCacheIndex = 2;
            matchEngine2.AddPairToMatchList(1, dataSourceCacheIndex);

            // As in the primary engine, only the project source is declared cached.
            cachedDatasetIndexes2.Clear();
            cachedDatasetIndexes2.Add(0);
            matchEngine2.SetCachedDataSources(cachedDatasetIndexes2);

            matchEngine2.LoadAllInMemory = true;
            matchEngine2.DoMatch(3, false);
            matchEngine2.ProcessFinalResults(false);

            return matchEngine2;
        }

        /// <summary>
        /// Backs dataSourceInfoCached. PrepareCachedDataSource recreates it and Dispose releases
        /// it.
        /// </summary>
        dataladder.Data.OnDriveTable cachedTable = null;
        /// <summary>
        /// Together with UseCacheTable, decides in loadData whether matchEngine2 is built.
        /// </summary>
        bool workWithCached = true;

        private void PrepareCachedDataSource(dataladder.Matching.Project.DataSourceInfo originalDataSourceInfo)
        {
            // Creates the cache table under importedDataPath with one string column per column of
            // the primary project's main input table. Cached rows therefore share the main table's
            // layout and can be merged by position. Row 0 holds empty strings until the first
            // cached record overwrites it. With transformation on, the main source's
            // transformations are copied.
            dataSourceInfoCached = new dataladder.Matching.Project.DataSourceInfo(null
                , new dataladder.AddressVerification.AddressVerificationSettings());

            if (cachedTable != null)
            {
                cachedTable.Dispose();
            }
            cachedTable = new dataladder.Data.OnDriveTable(importedDataPath, dataSourceNameCached, FileAccess.ReadWrite, FileShare.Read, true, true);

            var col = projectInfo[0].InputTable.GetColumnNames();

            for (int i = 0; i < col.Length; i++)
            {
                cachedTable.AddField(col[i], typeof(string), true);
            }

            // init with empty data
            for (int i = 0; i < col.Length; i++)
            {
                string fieldName = col[i];
                cachedTable.SetData("", 0, fieldName);
            }

            dataSourceInfoCached.InputTable = cachedTable;

            if (doTransformation)
            {
                dataSourceInfoCached.ColumnTransformationList.Copy(originalDataSourceInfo.ColumnTransformationList);
                dataSourceInfoCached.CreateDiagram(0, false);
                dataSourceInfoCached.RunTransformation();
            }
        }


        /// <summary>
        /// Lowercase names of the table's char and date columns. It decides whether the key value
        /// is quoted in update and delete.
        /// </summary>
        HashSet<string> quotesHashSet = new HashSet<string>();

        private void DetermineSqlFieldTypes()
        {
            // Queries the SQL Server catalog tables syscolumns, sysobjects and systypes for the
            // type of each column of _tableName. Any type whose name contains "char" or "date",
            // such as nvarchar or datetime, is quoted; others, such as int, are not. Every
            // TableFieldNames entry then gets a map entry, which is false when the catalog did not
            // list it.
            _tableFieldQuotesNeeded = new Dictionary<string, bool>();
            quotesHashSet = new HashSet<string>();

            var fieldTypeCmd = "select t.name as typename, c.name as columnname from syscolumns c" + @"
left join sysobjects o on (c.id = o.id) left join systypes t on (c.xtype = t.xtype)
where t.status = 0 and o.name = '" + escapeSqlValue(_tableName) + "'";
            // The catalog result is copied to an on-disk table named "types" under
            // importedDataPath.
            var fieldTypes = GetImportedTableFromSQL(_connectionString, fieldTypeCmd, "types");
            for (int i = 0; i < fieldTypes.RecordCount; i++)
            {
                string typename = fieldTypes.GetData(i, 0).ToString().ToLower();
                if (typename.Contains("char") || typename.Contains("date"))
                {
                    string fieldName = fieldTypes.GetData(i, 1).ToString().ToLower();
                    quotesHashSet.Add(fieldName);
                }
            }
            for (int i = 0; i < TableFieldNames.Length; i++)
            {
                string tableFieldNameLower = TableFieldNames[i].ToLower();
                _tableFieldQuotesNeeded[tableFieldNameLower] = quotesHashSet.Contains(tableFieldNameLower);
            }
        }

        protected dataladder.Data.OnDriveTable createSingleRowTableAndDetermineFieldNames(dataladder.Matching.Project.ProjectInfo projectInfo)
        {
            // Creates the on-disk search table named dataSourceNameSingleRow with one string
            // column per matching field, plus ACTION when useLog is set. As a side effect it sets
            // MatchingFieldNames, which defines how callers lay out values arrays.
            var singleRow = new dataladder.Data.OnDriveTable(importedDataPath, dataSourceNameSingleRow, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read, true, true);

            var matchingFieldNames = determineFieldNames(projectInfo);

            int matchingSize = matchingFieldNames.Count;
            MatchingFieldNames = new string[matchingSize];
            for (int i = 0; i < matchingFieldNames.Count; i++)
            {
                var fieldName = matchingFieldNames[i];
                MatchingFieldNames[i] = fieldName;
                singleRow.AddField(fieldName, typeof(string), true);
            }

            if (useLog)
            {
                singleRow.AddField("ACTION", typeof(string), true);
            }

            return singleRow;
        }

        /// <summary>
        /// Determines all the field names that will be used during matching with wildcards.
        /// </summary>
        /// <param name="projectInfo">the project info for which projectInfo the names are gotten.</param>
        /// <returns>the list of the determined field names.</returns>
        private System.Collections.Generic.List<string> determineFieldNames(dataladder.Matching.Project.ProjectInfo projectInfo)
        {
            // For each match definition list, every field it indexes on the main source is looked
            // up among the outputs of the first transformation diagram. With transformation on,
            // every diagram input that the output depends on, or that is the output itself, is
            // collected, so callers supply the raw input fields. Otherwise the output name is
            // taken. Names are kept once, in first-seen order, and fields not found among the
            // outputs are skipped.
            var dataSource = projectInfo[0];
            var dataSourceName = dataSource.Name;
            var firstDiagram = dataSource.DiagramGenerator.DiagramVariableTableHelper.FirstTransformationDiagram;

            var fieldNamesList = new List<string>();

            var multipleMatchDefManager = projectInfo.MatchDefinitionBuilder.MultipleMatchDefinitionsManager;
            for (int i = 0; i < multipleMatchDefManager.Count; i++)
            {
                var criteriaList = multipleMatchDefManager[i];
                var defsMappedToFields = criteriaList.DetermineFieldsToIndex(dataSource.Name, dataSource.TransformedValuesTable);
                for (int j = 0; j < defsMappedToFields.Count; j++)
                {
                    dataladder.Matching.MatchDefinitionMappedToField definitionMappedToField = defsMappedToFields[j];
                    var mappedFieldName = definitionMappedToField.FieldName;
                    var dataFlow = firstDiagram.Outputs[mappedFieldName];
                    if (dataFlow != null)
                    {
                        if (doTransformation)
                        {
                            for (int inputIndex = 0; inputIndex < firstDiagram.Inputs.Count; inputIndex++)
                            {
                                var inputDataFlow = firstDiagram.Inputs[inputIndex];
                                if (dataFlow.IsAfter(inputDataFlow) || inputDataFlow == dataFlow)
                                {
                                    if (!fieldNamesList.Contains(inputDataFlow.Name))
                                    {
                                        fieldNamesList.Add(inputDataFlow.Name);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (!fieldNamesList.Contains(dataFlow.Name))
                            {
                                fieldNamesList.Add(dataFlow.Name);
                            }
                        }
                    }
                }
            }
            return fieldNamesList;
        }

        // add also original columns
        private void unifyResults(dataladder.Data.InMemoryTable combinedResults, int rejectedSourceIndex, 
            ref dataladder.Data.InMemoryTable resultsTable)
        {
            // Disposes the passed-in table and returns a new one through ref. Columns are copied
            // by position: all of them, or all but the last two when useLog is set. Rows from
            // rejectedSourceIndex are dropped. With the log, a row whose ACTION is "D" is dropped
            // and other non-empty actions are kept. A row with no action is dropped when its key
            // appears in the log. Example: for a main row with key 17 and a log entry for 17 with
            // action "U", the main row goes and the log row stays.
            if (resultsTable != null)
            {
                resultsTable.Dispose();
            }

            resultsTable = new dataladder.Data.InMemoryTable("Results Table", false, false, 0, true);

            int originalColumnsCount = (useLog ? combinedResults.ColumnCount - 2 : combinedResults.ColumnCount); // remove data source & record columns
            for (int i = 0; i < originalColumnsCount; i++)
            {
                string colName = combinedResults.GetColumnName(i);
                resultsTable.AddField(colName, dataladder.Data.OnDriveTable.StorageDataType._VARIANT);
            }


            // Maps each log key to its action; a later entry for the same key overwrites an
            // earlier one.
            Dictionary<string, string> logPKtoAction = new Dictionary<string, string>();
            if (useLog)
            {
                for (int i = 0; i < dataSourceInfoLog.InputTable.RecordCount; i++)
                {
                    string pkValue = dataSourceInfoLog.InputTable.GetData(i, _pkField).ToString();
                    string action = (string)dataSourceInfoLog.InputTable.GetData(i, "ACTION");
                    logPKtoAction[pkValue] = action;
                }
            }

            for (int i = 0; i < combinedResults.RecordCount; i++)
            {
                int datasourceIndex = (int)combinedResults.GetData(i, 3);

                if (datasourceIndex == rejectedSourceIndex)
                    continue;

                if (useLog)
                {
                    string pkValue = combinedResults.GetData(i, _pkField).ToString().Trim();

                    string srActionValue = combinedResults.GetData(i, "ACTION").ToString();

                    if (!string.IsNullOrEmpty(srActionValue))
                    {
                        // skip deleted record (processed in log)
                        if (srActionValue == "D")
                        {
                            continue;
                        }
                        else
                        {
                            copyResultRecord(combinedResults, i, resultsTable);
                        }
                    }
                    else
                    {
                        // Here the key is taken untrimmed, the same way logPKtoAction's keys were
                        // built.
                        pkValue = combinedResults.GetData(i, _pkField).ToString();

                        if (logPKtoAction.TryGetValue(pkValue, out srActionValue))
                        {
                            continue;
                        }
                        else
                        {
                            copyResultRecord(combinedResults, i, resultsTable);
                        }
                    }
                }
                else // don't use log
                {
                    copyResultRecord(combinedResults, i, resultsTable);
                }
            }
        }

        private void copyResultRecord(dataladder.Data.InMemoryTable combinedResults, int rowIndex, 
            dataladder.Data.InMemoryTable resultsTable)
        {
            // Appends one row at the end of resultsTable, copying by position the same number of
            // columns that unifyResults created.
            int startRecord = resultsTable.RecordCount;
            int originalColumnsCount = (useLog ? combinedResults.ColumnCount - 2 : combinedResults.ColumnCount); // remove data source & record columns & ACTION column

            for (int columnIndex = 0; columnIndex < originalColumnsCount; columnIndex++)
            {
                var val = combinedResults.GetData(rowIndex, columnIndex);

                resultsTable.SetData(val, startRecord, columnIndex);
            }
        }
        #endregion

        #region Private and Protected Methods
        /// <summary>
        /// Base name; the constructor appends the project name before any table or mapping uses it.
        /// </summary>
        protected string dataSourceNameSingleRow = "single row table";
        private void loadData(out string error)
        {
            // Disposes any existing engines, stamps loadTime and imports the log entries after
            // loadTime. Then it builds the primary engine and, when the cache is on, the second
            // one, which needs the primary's search source. Any exception goes to error and
            // Errors, which can leave matchEngine or matchEngine2 null.
            error = "";
            projectInfo = new dataladder.Matching.Project.ProjectInfo(null, null, null);

            if (matchEngine != null)
            {
                matchEngine.Dispose();
                matchEngine = null;
            }
            if (matchEngine2 != null)
            {
                matchEngine2.Dispose();
                matchEngine2 = null;
            }

            // The log query takes only changes newer than this moment.
            loadTime = DateTime.Now;

            if (useLog)
            {
                importedLogTable = importLogTable();
            }

            try
            {
                matchEngine = initializeMatchingEngine();
                // Applies the UseApi value captured before the engine existed.
                matchEngine.UseApiAcceleration = this._useApi;
                if (workWithCached && UseCacheTable)
                {
                    matchEngine2 = initializeMatchingEngine2();
                }

            }
            catch (Exception e)
            {
                error = e.Message;
                Errors += e.Message + Environment.NewLine + e.StackTrace + Environment.NewLine;
            }
        }

        /// <summary>
        /// Search table shared by both engines; each initializeMatchingEngine run disposes and
        /// recreates it.
        /// </summary>
        protected dataladder.Data.OnDriveTable singleRowTable = null;
        /// <summary>
        /// Latest log import, replaced on every primary search when useLog is set.
        /// </summary>
        protected dataladder.Data.OnDriveTable importedLogTable = null;
        /// <summary>
        /// Set when the engines load and not advanced afterwards, so each import sees every change
        /// since then.
        /// </summary>
        DateTime loadTime = DateTime.MinValue;

        private dataladder.Data.OnDriveTable importLogTable()
        {
            // Selects, from the table named _tableName + "log", the newest entry per key (greatest
            // lastupdate) when it is later than loadTime. Example: key 5 changed at times t1 < t2
            // with loadTime between them returns only the t2 entry. With loadTime after t2, key 5
            // returns nothing.
            string cmd =
                "select l.* from " + _tableName + "log l right join " +
                    "(select " + _pkField + ", max(lastupdate) as lastupdate from " + _tableName + "log group by " + _pkField + ") l2 on " +
                    "l." + _pkField + " = l2." + _pkField + " and l.lastupdate = l2.lastupdate where l.lastupdate > '" + dataladder.Data.SqlDbHelper.DateTimeToString(loadTime) + "'";

            // The result is stored under the name dataSourceNameLog.
            var newLogImportedTable = GetImportedTableFromSQL(_connectionString, cmd, dataSourceNameLog);
            return newLogImportedTable;
        }

        static bool createDirectoryIfNotExist(string dir)
        {
            // Returns true when the folder exists or was created; a failed creation returns false
            // instead of throwing.
            bool result = System.IO.Directory.Exists(dir);
            if (!result)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(dir);
                    result = true;
                }
                catch
                {
                    result = false;
                }
            }
            return result;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Releases tables, engines and the project in turn, drops the reused database helper
            // and forces a garbage collection. SampleService calls it on unload and when
            // construction left errors.
            if (cachedTable != null)
            {
                cachedTable.Dispose();
            }
            if (singleRowTable != null)
            {
                singleRowTable.Dispose();
            }
            if (importedLogTable != null)
            {
                importedLogTable.Dispose();
            }
            if (resultsTable != null)
            {
                resultsTable.Dispose();
            }
            if (resultsTable2 != null)
            {
                resultsTable2.Dispose();
            }
            if (matchEngine != null)
            {
                matchEngine.Dispose();
            }
            if (matchEngine2 != null)
            {
                matchEngine2.Dispose();
            }
            _loadedSqlHelper = null;
            if (projectInfo != null)
                projectInfo.Dispose();

            GC.Collect();
        }

        #endregion
        #region privatemembers
        /// <summary>
        /// Starts true, so BuildPaths takes the project, data and temp paths from the application
        /// settings.
        /// </summary>
        private bool _applyDmeSettings = true;
        private string _connectionString;
        private string _tableName;
        /// <summary>
        /// Set when the main source reads from a database. Every SQL method then reuses it instead
        /// of a new SqlDbHelper on _connectionString.
        /// </summary>
        private dataladder.Data.DbHelper _loadedSqlHelper = null;
        /// <summary>
        /// These static paths are computed once, when the type is first used, from the temp data
        /// path at that moment, and every wrapper shares them.
        /// </summary>
        static private string importedDataPath = dataladder.Matching.ApplicationSettings.TempDataPath + "\\api_data";
        static private string tempDataPath = dataladder.Matching.ApplicationSettings.TempDataPath + "\\api_temp data";
        static private string resultsDataPath = dataladder.Matching.ApplicationSettings.TempDataPath + "\\api_results";
        static string finalResultsFileName = System.IO.Path.Combine(resultsDataPath, "final results.txt");
        static string transformedDataSourceAFileName = System.IO.Path.Combine(resultsDataPath, "transformed data source A.txt");

        /// <summary>
        /// Passed to SetCachedDataSources: only index 0 here, and every project source in the
        /// EngineWrapperFewDs override.
        /// </summary>
        protected List<int> cachedDatasetIndexes = new List<int>();
        private List<int> cachedDatasetIndexes2 = new List<int>();

        /// <summary>
        /// Raised for the duration of a search in FindMatchesParameter.
        /// </summary>
        private bool searchInProgress = false;
        #region wantedValues
        /// <summary>
        /// Field names that filter the slim FindMatches output. EngineWrapperFewDs fills it; it
        /// stays empty otherwise, which means all transformed fields are kept.
        /// </summary>
        protected List<string> wantedFields = new List<string>();

        #endregion

        /// <summary>
        /// Default registration path, which BuildPaths can replace for all instances.
        /// </summary>
        static string pathForRegistrationFile = dataladder.Matching.ApplicationSettings.TempDataPath + "\\REGISTRATION";

        /// <summary>
        /// Each wrapper takes the next value of the static counter, which gives its cache table a
        /// distinct name.
        /// </summary>
        int instanceNumber = instanceCounter++;
        static int instanceCounter = 0;

        public object Lock = new object();
        /// <summary>
        /// loadData reads it during construction. Changing it afterwards does not build or drop
        /// matchEngine2, though it changes whether FindMatches queries it.
        /// </summary>
        public bool UseCacheTable = false;
        /// <summary>
        /// Once SetThreshold sets it, it stays on for all later searches.
        /// </summary>
        public bool FloatThreshold = false;
        /// <summary>
        /// This is a cached table, for frequently added records and search
        /// </summary>
        private List<string[]> cachedRows = new List<string[]>();

        /// <summary>
        /// Next row index of the cache table, shared by both cache-append methods.
        /// </summary>
        int countCachedRows = 0;
        /// <summary>
        /// Level applied when FloatThreshold is on; it is 0.9 until SetThreshold sets another
        /// value.
        /// </summary>
        private double _level = 0.9;
        #endregion

    }
}
