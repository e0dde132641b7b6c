using dataladder.Data;
using dataladder.Matching;
using dataladder.XtraGridHelper;

namespace SampleServiceNamespace
{
    //Compare returns <0 if x<y
    public class FinalResultRowsComparator : RowsComparator
	{
        public FinalResultRowsComparator(IContainer2CoordsMapper mapper) : base(mapper)
		{
		}

		/// <summary>
		/// Orders by total confidence descending, then data source index ascending, then record
		/// index ascending; 0 only when all three are equal. The unboxing casts need a double at
		/// column 12 and ints at 5 and 7, or they throw InvalidCastException. A NaN confidence
		/// fails both tests and falls through to the index comparisons.
		/// </summary>
		public override int Compare(object x, object y)
		{
            int result = 0;
            int xIndex = (int)x;
            int yIndex = (int)y;

            //The total confidence is at index 12
            double totConf1 = (double)Mapper.GetData(xIndex, 12);
            double totConf2 = (double)Mapper.GetData(yIndex, 12);
			

			//In the case totConf is the same, other comparisons:
			if ((totConf1 < totConf2))
			{
                // Lower confidence sorts later: a row at 80 comes after one at 95.
                result = 1;
            }
			else if ((totConf1 > totConf2))
			{
                result = -1;
            }
			else
			{
                //index 5: DataSourceIndex
                int indexDataSource1 = (int)Mapper.GetData(xIndex, 5);
                int indexDataSource2 = (int)Mapper.GetData(yIndex, 5);

                if (indexDataSource1 < indexDataSource2)
				{
                    result = -1;
                }
				else if (indexDataSource1 > indexDataSource2)
				{
                    result = 1;
                }
				else
				{
                    //index 7: DataSourceRecordIndex. Previous comparisons must be true 
                    int indexDataSourceRecord1 = (int)Mapper.GetData(xIndex, 7);
                    int indexDataSourceRecord2 = (int)Mapper.GetData(yIndex, 7);
                    //If lower, or less confidence will be at the end 
                    if ((indexDataSourceRecord1 < indexDataSourceRecord2))
					{
                        result = -1;
                    }
					else if ((indexDataSourceRecord1 > indexDataSourceRecord2))
					{
                        result = 1;
                    }
                }
            }
			return result;

		}
	}
}
