/*
 * Writes a DataTable to an .xls workbook through NPOI. It makes one sheet named after the table,
 * puts the column names in row 0 and puts each data row below them, storing every cell as text
 * from ToString. Any exception, whether from building the sheet or from writing the file, is
 * printed to the console and reported as false instead of being thrown.
 */
using System;
using System.Data;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace NETRFID
{
    public class ExcelOperate
    {
        //把数据表写成 .xls 文件：首行为列名，其后每行一条数据
        public static bool ExportExcel(DataTable table, string fileName)
        {
            try
            {
                HSSFWorkbook workbook = new HSSFWorkbook();
                ISheet sheet = workbook.CreateSheet(table.TableName);
                IRow header = sheet.CreateRow(0);
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    header.CreateCell(i).SetCellValue(table.Columns[i].ColumnName);
                }
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    IRow row = sheet.CreateRow(r + 1);
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        // Values become text, so the uint 12345678 is stored as the string
                        // "12345678", and a DBNull cell gives an empty string.
                        row.CreateCell(i).SetCellValue(table.Rows[r][i].ToString());
                    }
                }
                using (FileStream fs = new FileStream(fileName, FileMode.Create))
                {
                    workbook.Write(fs);
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }
    }
}
