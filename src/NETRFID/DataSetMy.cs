/*
 * Holds the tag list behind the card-reading grid: a dataset with one table of four columns. The
 * card number is a uint, and the voltage state, first read time and last read time are strings.
 * The table overrides row creation so that every row it makes is a DataTableTagRow. That override
 * is what makes the casts in the indexer and in AddDataTableTagRow succeed, and it lets callers
 * read columns through typed properties.
 */
using System;
using System.Data;

namespace NETRFID
{
    //强类型数据集：读卡表格绑定的标签表
    public partial class DataSetMy : DataSet
    {
        private DataTableTagDataTable tableDataTableTag;

        public DataSetMy()
        {
            this.DataSetName = "DataSetMy";
            // The table is created once and added to Tables, so the DataTableTag property and the
            // dataset's Tables collection refer to the same object.
            this.tableDataTableTag = new DataTableTagDataTable();
            this.Tables.Add(this.tableDataTableTag);
        }

        public DataTableTagDataTable DataTableTag
        {
            get { return this.tableDataTableTag; }
        }

        public partial class DataTableTagDataTable : DataTable
        {
            public DataTableTagDataTable()
            {
                this.TableName = "DataTableTag";
                // Column order matters: AddDataTableTagRow fills ItemArray by position, so its
                // four arguments must follow this order.
                this.Columns.Add("卡号", typeof(uint));
                this.Columns.Add("电压状态", typeof(string));
                this.Columns.Add("首次读取时间", typeof(string));
                this.Columns.Add("最后读取时间", typeof(string));
            }

            public int Count
            {
                get { return this.Rows.Count; }
            }

            public DataTableTagRow this[int index]
            {
                get { return (DataTableTagRow)this.Rows[index]; }
            }

            public DataTableTagRow AddDataTableTagRow(uint 卡号, string 电压状态, string 首次读取时间, string 最后读取时间)
            {
                DataTableTagRow row = (DataTableTagRow)this.NewRow();
                row.ItemArray = new object[] { 卡号, 电压状态, 首次读取时间, 最后读取时间 };
                this.Rows.Add(row);
                return row;
            }

            /// <summary>
            /// NewRow calls this override, which is why every row of this table can be cast to
            /// DataTableTagRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new DataTableTagRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(DataTableTagRow);
            }
        }

        public partial class DataTableTagRow : DataRow
        {
            internal DataTableTagRow(DataRowBuilder rb) : base(rb)
            {
            }

            public uint 卡号
            {
                // There is no setter, so the card number is set only when the row is added; a cell
                // holding DBNull would make this cast throw.
                get { return (uint)this["卡号"]; }
            }

            public string 电压状态
            {
                get { return (string)this["电压状态"]; }
                set { this["电压状态"] = value; }
            }

            public string 最后读取时间
            {
                get { return (string)this["最后读取时间"]; }
                set { this["最后读取时间"] = value; }
            }
        }
    }
}
