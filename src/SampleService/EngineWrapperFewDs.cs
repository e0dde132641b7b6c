using System;
using System.IO;
using dataladder.Data;
using dataladder.Matching;
using dataladder.Matching.Project;
using dataladder.Matching.SpecialConditions;
using DataMatch.Data.Enums;

namespace SampleServiceNamespace
{
    /// <summary>
    /// Wrapper class for SampleService that handles several data sources.
    /// </summary>
    public class EngineWrapperFewDs : EngineWrapper
    {
        public EngineWrapperFewDs(string projectName, bool useLog = false, bool doTransformation = false, string pathToConfig = "", string conString = "", bool useApi = false, bool useCache = false) : base(projectName, useLog, doTransformation, pathToConfig, conString, useApi, useCache)
        {}
        #region Initialization

		/// <summary>
		/// Builds the engine: the project's own data sources keep indexes 0..n-1, the single-row
		/// search source is appended at n and, when useLog, the log source at n+1.
		/// </summary>
		protected override MatchEngine initializeMatchingEngine()
		{
            projectInfo = new ProjectInfo();

            //Load the project
            string projFile = Path.Combine(_projectsPath, _projectName + ".dmeproj");
            projectInfo.Load(projFile, false, false);
            int nDataSources = projectInfo.DataSourceCount;
            // At least one data source is needed: the first one supplies the field names and
            // transformations for the appended sources.
            if (nDataSources == 0)
            {
                throw new Exception("This project doesn't contain any data source.");
            }


            //Determine data sources and table names
            string[] tableNames = new string[nDataSources];
            DataSourceInfo[] dataSourceInfo = new DataSourceInfo[nDataSources];

            //Obtain the data source names
            for (int i = 0; i < nDataSources; i++)
            {
                dataSourceInfo[i] = projectInfo[i];
                tableNames[i] = dataSourceInfo[i].InputTable.Name;

                //Refresh the main table to read potential new records
                //This may not be a good solution, because files can change while reading, but it's the best we can do.
                string errors;
                // Refresh errors are collected in Errors rather than thrown, so the data source is
                // still transformed.
                dataSourceInfo[i].Refresh(projectInfo.DataPath, Path.Combine(projectInfo.DataPath, "uncomplete"), out errors, null);
                if (!string.IsNullOrEmpty(errors))
                {
                    Errors += $"Error refreshing data source No{i} {tableNames[i]}: {errors} {Environment.NewLine}";
                }

                dataSourceInfo[i].CreateDiagram(0, false, OperationModes.Normal);
                dataSourceInfo[i].RunTransformation(OperationModes.Normal);
            }

            //Add new data sources. First single row table
            dataSourceInfoSearchRecord = new DataSourceInfo(null, new dataladder.AddressVerification.AddressVerificationSettings());
            dataSourceInfoLog = new DataSourceInfo(null, new dataladder.AddressVerification.AddressVerificationSettings());

            // A table left by an earlier initialization is disposed before being replaced.
            if (singleRowTable != null)
            {
                singleRowTable.Dispose();
            }
            singleRowTable = createSingleRowTableAndDetermineFieldNames(projectInfo);

            //Put matching fields in single row series
            for (int i = 0; i < MatchingFieldNames.Length; i++)
            {
                var field = MatchingFieldNames[i];
                singleRowTable.SetData("zzzzzzzzz", 0, field);
            }

            //Add action row, if needed
            if (useLog)
            {
                singleRowTable.SetData(singleRowOriginal, 0, "ACTION");
            }

            dataSourceInfoSearchRecord.InputTable = singleRowTable;
            // The search source must be added before the log source, because the index math below
            // takes the search source as second to last when useLog and last otherwise.
            projectInfo.Add(dataSourceInfoSearchRecord);

            if (useLog)
            {
                dataSourceInfoLog.InputTable = importedLogTable;
                projectInfo.Add(dataSourceInfoLog);
            }

            if (doTransformation)
            {
                // The search record gets the first data source's column transformations, so its
                // values are transformed like the records it is matched against.
                dataSourceInfoSearchRecord.ColumnTransformationList.Copy(dataSourceInfo[0].ColumnTransformationList);
                dataSourceInfoSearchRecord.CreateDiagram(0,  false, OperationModes.Normal);
                dataSourceInfoSearchRecord.RunTransformation(OperationModes.Normal);

                if (useLog)
                {
                    dataSourceInfoLog.ColumnTransformationList.Copy(dataSourceInfo[0].ColumnTransformationList);
                }
            }



            //Define more matching criteria, using the fields in the search records. Other fields will be disregarded in the search and returned empty 

            MatchDefinitionBuilder md = projectInfo.MatchDefinitionBuilder;
            MultipleMatchDefinitionsManager defs = md.MultipleMatchDefinitionsManager;
            string first = projectInfo[0].InputTable.Name;

            //We assume that all fields of datasource 1 and 3 have the same name, or that there are more fields in No3 than in No1. We match No1 and No3
            for (int j = 0; j < defs.Count; j++)
            {
                MatchCriteriaList mc = defs[j];
                for (int i = 0; i < mc.Count; i++)
                {
                    MatchCriteria c = mc[i];
                    bool isMappedField;
                    // Only fields mapped for the first data source are mapped for the search
                    // source (and log), under the same field name; the others stay unmapped there.
                    string name = c.GetMappedFieldName(first, out isMappedField);
                    if (isMappedField)
                    {
                        c.MapField(dataSourceNameSingleRow, name);
                        if (useLog)
                        {
                            c.MapField(dataSourceNameLog, name);
                        }
                    }
                }
            }

            md.InitialMapping();
            //Add the related fields of the just added data sources
            AvailableFieldsFromOneTable searchKeyFields = md.AvailableFields.TableList[projectInfo.DataSourceCount - (useLog ? 2 : 1)];
            for (int i = 0; i < searchKeyFields.Count; i++)
            {
                FieldMapInfo fieldMapInfo = searchKeyFields[i];

                // Row i of MappedFieldsRowList gets the search source's i-th field, so the list
                // needs at least searchKeyFields.Count rows.
                md.AvailableFields.MappedFieldsRowList[i].AddField(fieldMapInfo);
            }
            //And update tables with the transformed ones
            for (int i = 0; i < md.AvailableFields.TableCount; i++)
            {
                AvailableFieldsFromOneTable table = md.AvailableFields.TableList[i];
                // Tables and data sources are paired by position.
                table.Table = projectInfo[i].TransformedValuesTable;
            }

            //Update wanted fields, used later for filtering results. AvailableFields have been loaded already.
            for (int i = 0; i<md.AvailableFields.MappedFieldsRowList.Count; i++)
            {
                var list = md.AvailableFields.MappedFieldsRowList;
                // A row counts only when Include is set and it has a non-empty field name.
                if (list[i].Include)
                {
                    string field = list[i]?.FirstNotEmptyFieldMapInfo?.FieldName;
                    if (field != null) wantedFields.Add(field);
                }
            }

            //Create the match engine
            MatchEngine matchEngine = projectInfo.CreateMatchEngine();
            matchEngine.UseApiAcceleration = UseApi;
            matchEngine.AllRecordsInGroupMustBeSimilar = false;


            // Cleared first so that only the pairs added below remain.
            matchEngine.DataSourceIndexPairList?.Clear();
            matchEngine.DoIndex();

            dataSourceSearchIndex = projectInfo.DataSourceCount - (useLog ? 2 : 1);
            for (int i = 0; i < dataSourceSearchIndex; i++)
            {
                // With 3 project sources and no log, the pairs are (0,3), (1,3) and (2,3).
                matchEngine.AddPairToMatchList(i, dataSourceSearchIndex);
            }
            if (useLog)
            {
                // The log is matched only against the search source, never against the project's
                // own sources.
                matchEngine.AddPairToMatchList(dataSourceSearchIndex, dataSourceSearchIndex + 1); //Add log match
            }

            
            // Only the project's own sources go in this list; the search and log sources stay out.
            cachedDatasetIndexes.Clear();
            for (int i = 0; i < dataSourceSearchIndex; i++)
            {
                cachedDatasetIndexes.Add(i);
            }
            matchEngine.SetCachedDataSources(cachedDatasetIndexes);

            matchEngine.LoadAllInMemory = true; //!useCache but otherwise doesn't work
            matchEngine.DoMatch(3);

            matchEngine.ProcessFinalResults();

            return matchEngine;

        }

  #endregion
    }
}
