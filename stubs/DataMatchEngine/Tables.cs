// Stand-in for the DataMatch engine library's tables (dataladder.Data, dataladder.XtraGridHelper):
// rows are kept in memory; only the members that SampleService calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace dataladder.XtraGridHelper
{
    public interface IContainer2CoordsMapper
    {
        int RecordCount { get; }
        int ColumnCount { get; }
        object GetData(int row, int col);
    }
}

namespace dataladder.Data
{
    using dataladder.XtraGridHelper;

    public interface ITable2CoordsMapper : IContainer2CoordsMapper
    {
        object GetData(int row, string col);
        string GetColumnName(int col);
        string[] GetColumnNames();
    }

    public class OnDriveTable : ITable2CoordsMapper, IDisposable
    {
        public enum StorageDataType
        {
            _VARIANT,
            _TEXT
        }

        List<string> columns = new List<string>();
        List<object[]> rows = new List<object[]>();
        List<int> order = null;
        bool readOnly = false;

        public OnDriveTable(string path, string name, FileAccess access, FileShare share, bool p1, bool p2)
        {
            Name = name;
        }

        public string Name { get; }

        public int RecordCount => rows.Count;

        public int ColumnCount => columns.Count;

        public void AddField(string name, Type type, bool p)
        {
            columns.Add(name);
        }

        public void AddField(string name, StorageDataType type)
        {
            columns.Add(name);
        }

        public void AddFields(string[] names)
        {
            columns.AddRange(names);
        }

        internal bool HasColumn(string name)
        {
            return columns.Exists(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
        }

        int columnIndex(string name)
        {
            int col = columns.FindIndex(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
            if (col < 0)
            {
                throw new ArgumentException($"Table {Name} has no column {name}");
            }
            return col;
        }

        public string GetColumnName(int col) => columns[col];

        public string[] GetColumnNames() => columns.ToArray();

        public object GetData(int row, int col)
        {
            object[] values = rows[order == null ? row : order[row]];
            return col < values.Length && values[col] != null ? values[col] : DBNull.Value;
        }

        public object GetData(int row, string col) => GetData(row, columnIndex(col));

        public void SetData(object value, int row, string col) => SetData(value, row, columnIndex(col));

        public void SetData(object value, int row, int col)
        {
            checkWritable();
            while (rows.Count <= row)
            {
                order?.Add(rows.Count);
                rows.Add(new object[0]);
            }
            int index = order == null ? row : order[row];
            if (rows[index].Length < columns.Count)
            {
                object[] values = rows[index];
                Array.Resize(ref values, columns.Count);
                rows[index] = values;
            }
            rows[index][col] = value;
        }

        public void Clear(bool p)
        {
            checkWritable();
            rows.Clear();
            order = null;
        }

        public void ReplaceWith(OnDriveTable other, FileAccess access, FileShare share, bool p)
        {
            columns = new List<string>(other.columns);
            rows = other.rows.Select(r => (object[])r.Clone()).ToList();
            order = other.order == null ? null : new List<int>(other.order);
        }

        public void MakeWritable()
        {
            readOnly = false;
        }

        public void MakeReadOnlyShareable()
        {
            readOnly = true;
        }

        void checkWritable()
        {
            if (readOnly)
            {
                throw new InvalidOperationException($"Table {Name} is read-only");
            }
        }

        protected void SetOrder(List<int> newOrder)
        {
            order = newOrder;
        }

        public void Dispose()
        {
            rows.Clear();
        }
    }

    public class InMemoryTable : OnDriveTable
    {
        public InMemoryTable(string name, bool p1, bool p2, int p3, bool memoryOnly)
            : base(null, name, FileAccess.ReadWrite, FileShare.Read, p1, p2)
        {
        }

        public void Sort(RowsComparator comparator)
        {
            SetOrder(null);
            var comparer = Comparer<int>.Create((x, y) => comparator.Compare(x, y));
            SetOrder(Enumerable.Range(0, RecordCount).OrderBy(i => i, comparer).ToList());
        }

        public void UnSort()
        {
            SetOrder(null);
        }
    }

    public abstract class RowsComparator : IComparer
    {
        protected RowsComparator(IContainer2CoordsMapper mapper)
        {
            Mapper = mapper;
        }

        public IContainer2CoordsMapper Mapper { get; }

        public abstract int Compare(object x, object y);
    }

    public abstract class SortableRow : IComparable
    {
        protected int _rowIndex;
        protected int _chunkNumber;

        public abstract SortableRow GetObjectFromRow(IContainer2CoordsMapper table, int rowIndex, int chunkNumber);

        public abstract void CopyDataFromRow(IContainer2CoordsMapper sourceMapper, SortableRow destSortableRow, int rowIndex);

        public abstract int CompareTo(object obj);
    }
}
