// Stand-in for the DataMatch engine library's project (dataladder.Matching.Project):
// the .dmeproj XML file, its data sources read through SqlDbHelper, and their transformations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using dataladder.AddressVerification;
using dataladder.Data;
using DataMatch.Data.Enums;

namespace dataladder.Matching.Project
{
    public class ProjectInfo : IDisposable
    {
        readonly List<DataSourceInfo> dataSources = new List<DataSourceInfo>();
        string dataPath;

        public ProjectInfo()
        {
            MatchDefinitionBuilder = new MatchDefinitionBuilder();
        }

        public ProjectInfo(object p1, object p2, object p3) : this()
        {
        }

        public string ProjectName { get; set; }

        public string DataPath
        {
            get { return dataPath ?? ApplicationSettings.DataPath; }
            set { dataPath = value; }
        }

        public int DataSourceCount => dataSources.Count;

        public DataSourceInfo this[int index] => dataSources[index];

        public MatchDefinitionBuilder MatchDefinitionBuilder { get; }

        public void Load(string file, bool p1, bool p2)
        {
            var root = XElement.Load(IOPath.Local(file));
            ProjectName = Path.GetFileNameWithoutExtension(IOPath.Local(file));
            dataPath = (string)root.Attribute("DataPath");
            foreach (var element in root.Elements("DataSource"))
            {
                var reader = new SqlDbHelper((string)element.Attribute("ConnectionString"));
                reader.OriginalTableName = (string)element.Attribute("Table");
                reader.GetConfiguration().SelectCmd = $"select * from [{reader.OriginalTableName}]";
                var dataSource = new DataSourceInfo(this, null) { Reader = reader };
                dataSource.InputTable = dataSource.ReadInputTable(out string error);
                if (dataSource.InputTable == null)
                {
                    throw new Exception(error);
                }
                foreach (var transformation in element.Elements("Transformation"))
                {
                    dataSource.ColumnTransformationList.Add(new ColumnTransformation
                    {
                        Field = (string)transformation.Attribute("Field"),
                        Operation = (string)transformation.Attribute("Operation")
                    });
                }
                Add(dataSource);
                MatchDefinitionBuilder.AvailableFields.MapByName(MatchDefinitionBuilder.AvailableFields.TableList.Last());
            }
            foreach (var definition in root.Elements("MatchDefinition"))
            {
                var criteria = new MatchCriteriaList();
                foreach (var element in definition.Elements("Criterion"))
                {
                    var criterion = new MatchCriteria
                    {
                        Fuzzy = (bool?)element.Attribute("Fuzzy") ?? false,
                        Level = (double?)element.Attribute("Level") ?? 1
                    };
                    foreach (var field in element.Elements("Field"))
                    {
                        criterion.MapField((string)field.Attribute("DataSource"), (string)field.Attribute("Name"));
                    }
                    criteria.Add(criterion);
                }
                MatchDefinitionBuilder.MultipleMatchDefinitionsManager.Add(criteria);
            }
        }

        public void Save(string path, bool p)
        {
            var root = new XElement("Project", new XAttribute("DataPath", DataPath),
                dataSources.Where(d => d.Reader != null).Select(d => new XElement("DataSource",
                    new XAttribute("Table", d.Reader.OriginalTableName),
                    new XAttribute("ConnectionString", d.Reader.ConnectionString),
                    d.ColumnTransformationList.Select(t => new XElement("Transformation",
                        new XAttribute("Field", t.Field), new XAttribute("Operation", t.Operation))))),
                MatchDefinitionBuilder.MultipleMatchDefinitionsManager.Select(criteria => new XElement("MatchDefinition",
                    criteria.Select(c => new XElement("Criterion",
                        new XAttribute("Fuzzy", c.Fuzzy), new XAttribute("Level", c.Level),
                        c.MappedFields.Select(f => new XElement("Field",
                            new XAttribute("DataSource", f.Key), new XAttribute("Name", f.Value))))))));
            root.Save(IOPath.Local(path));
        }

        public void Add(DataSourceInfo dataSource)
        {
            dataSources.Add(dataSource);
            MatchDefinitionBuilder.AvailableFields.TableList.Add(new AvailableFieldsFromOneTable(dataSource));
        }

        public MatchEngine CreateMatchEngine() => new MatchEngine(this);

        public void Dispose()
        {
            dataSources.Clear();
        }
    }

    public class DataSourceInfo
    {
        OnDriveTable inputTable;
        OnDriveTable transformedValuesTable;

        public DataSourceInfo(ProjectInfo project, AddressVerificationSettings settings)
        {
        }

        public string Name => InputTable?.Name;

        public DbHelper Reader { get; set; }

        public OnDriveTable InputTable
        {
            get { return inputTable; }
            set
            {
                inputTable = value;
                transformedValuesTable = null;
            }
        }

        /// <summary>The InputTable itself while no transformation has run.</summary>
        public OnDriveTable TransformedValuesTable => transformedValuesTable ?? inputTable;

        public ColumnTransformationList ColumnTransformationList { get; } = new ColumnTransformationList();

        public DiagramGenerator DiagramGenerator { get; private set; }

        internal OnDriveTable ReadInputTable(out string error)
        {
            Reader.ReadTable(Reader.GetConfiguration(), true);
            return new ReaderToVariableTableConvertor().Copy(Reader, null, Reader.OriginalTableName, out error,
                System.Threading.CancellationToken.None, null, int.MaxValue, null);
        }

        public void Refresh(string dataPath, string rejectedPath, out string errors, object progress = null)
        {
            inputTable.ReplaceWith(ReadInputTable(out errors), FileAccess.ReadWrite, FileShare.Read, false);
            transformedValuesTable = null;
        }

        public void CreateDiagram(int p1, bool p2, OperationModes mode = OperationModes.Normal)
        {
            var inputs = new DataFlowList();
            var outputs = new DataFlowList();
            foreach (var column in inputTable.GetColumnNames())
            {
                var input = new DataFlow(column, null);
                inputs.Add(input);
                bool transformed = ColumnTransformationList.Any(t => string.Equals(t.Field, column, StringComparison.OrdinalIgnoreCase));
                outputs.Add(transformed ? new DataFlow(column, input) : input);
            }
            DiagramGenerator = new DiagramGenerator(new TransformationDiagram(inputs, outputs));
        }

        public void RunTransformation(OperationModes mode = OperationModes.Normal)
        {
            var helper = DiagramGenerator?.DiagramVariableTableHelper;
            if (helper != null && helper.Processed)
            {
                return;
            }
            var table = new OnDriveTable(null, inputTable.Name, FileAccess.ReadWrite, FileShare.Read, true, true);
            table.ReplaceWith(inputTable, FileAccess.ReadWrite, FileShare.Read, false);
            table.MakeWritable();
            foreach (var transformation in ColumnTransformationList.Where(t => table.HasColumn(t.Field)))
            {
                for (int row = 0; row < table.RecordCount; row++)
                {
                    var value = table.GetData(row, transformation.Field) as string;
                    if (value != null)
                    {
                        table.SetData(transformation.Apply(value), row, transformation.Field);
                    }
                }
            }
            transformedValuesTable = table;
            if (helper != null)
            {
                helper.Processed = true;
            }
        }
    }

    public class ColumnTransformation
    {
        public string Field { get; set; }

        /// <summary>Upper, Lower or Trim, in place.</summary>
        public string Operation { get; set; }

        public string Apply(string value)
        {
            switch (Operation)
            {
                case "Upper":
                    return value.ToUpperInvariant();
                case "Lower":
                    return value.ToLowerInvariant();
                case "Trim":
                    return value.Trim();
                default:
                    throw new NotSupportedException("Unknown transformation " + Operation);
            }
        }
    }

    public class ColumnTransformationList : List<ColumnTransformation>
    {
        public void Copy(ColumnTransformationList other)
        {
            Clear();
            AddRange(other);
        }
    }

    public class DiagramGenerator
    {
        public DiagramGenerator(TransformationDiagram diagram)
        {
            DiagramVariableTableHelper = new DiagramVariableTableHelper { FirstTransformationDiagram = diagram };
        }

        public DiagramVariableTableHelper DiagramVariableTableHelper { get; }
    }

    public class DiagramVariableTableHelper
    {
        public bool Processed { get; set; }

        public TransformationDiagram FirstTransformationDiagram { get; set; }
    }

    public class TransformationDiagram
    {
        public TransformationDiagram(DataFlowList inputs, DataFlowList outputs)
        {
            Inputs = inputs;
            Outputs = outputs;
        }

        public DataFlowList Inputs { get; }

        public DataFlowList Outputs { get; }
    }

    public class DataFlowList : List<DataFlow>
    {
        public DataFlow this[string name] => Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class DataFlow
    {
        readonly DataFlow source;

        public DataFlow(string name, DataFlow source)
        {
            Name = name;
            this.source = source;
        }

        public string Name { get; }

        /// <summary>True when this flow was made from <paramref name="other"/>.</summary>
        public bool IsAfter(DataFlow other) => source != null && (source == other || source.IsAfter(other));
    }
}
