/*
 * Provides a sortable row keyed on two values read from a result table: column 7 as an int and
 * column 12 as a double score. GetObjectFromRow records the row index and chunk and copies both
 * values. CompareTo orders by ascending column 7, then by descending score.
 */
using dataladder.Data;
using dataladder.XtraGridHelper;

namespace SampleServiceNamespace
{
    public class SortableResultRow : SortableRow
    {
        private double score;
        private int matchingRecord;

        public override SortableRow GetObjectFromRow(IContainer2CoordsMapper table, int rowIndex, int chunkNumber)
        {
            var newRow = new SortableResultRow { _rowIndex = rowIndex, _chunkNumber = chunkNumber };
            CopyDataFromRow(table, newRow, rowIndex);
            return newRow;
        }
        public override void CopyDataFromRow(IContainer2CoordsMapper sourceMapper, SortableRow destSortableRow, int rowIndex)
        {
            SortableResultRow resultRow = destSortableRow as SortableResultRow;
            resultRow.matchingRecord = (int)sourceMapper.GetData(rowIndex, 7);
            resultRow.score = (double)(sourceMapper.GetData(rowIndex, 12));
        }
        /// <summary>
        /// Example: rows whose column 7 is 3 in both, with scores 0.9 and 0.8, put the 0.9 row
        /// first; equal keys give 0.
        /// </summary>
        public override int CompareTo(object obj)
        {
            int result = 0;
            SortableResultRow row = obj as SortableResultRow;

            if (matchingRecord < row.matchingRecord)
            {
                result = -1;
            }
            else if (matchingRecord > row.matchingRecord)
            {
                result = 1;
            }
            else
            {
                if (score < row.score)
                {
                    result = 1;
                }
                else if (score > row.score)
                {
                    result = -1;
                }
            }


            return result;
        }
    }
}
