/*
 * Two fixtures. StartTests connects a bare TCP client and checks that the main window gives it a
 * tab titled with the client's endpoint and holding a UserControlClient. ExportTests writes a
 * two-row tag table through ExcelOperate, reads the file back with NPOI and compares every cell.
 * It also checks that a path in a missing folder gives false.
 */
using System.IO;
using System.Net.Sockets;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace NETRFID.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConnectionGetsReaderPage()
        {
            using (MainWindow window = new MainWindow())
            using (TcpClient reader = new TcpClient("127.0.0.1", window.Port))
            {
                Assert.True(MainWindow.WaitFor(() => window.Ui(() => window.Tabs.TabPages.Count == 1)));
                // The client's local endpoint is the server's remote endpoint, which AddClient
                // uses as the tab title.
                Assert.Equal(reader.Client.LocalEndPoint.ToString(), window.Ui(() => window.Tabs.TabPages[0].Text));
                Assert.IsType<UserControlClient>(window.Ui(() => window.Tabs.TabPages[0].Controls[0]));
            }
        }
    }

    public class ExportTests
    {
        [Fact]
        public void ExportWritesHeaderAndCards()
        {
            DataSetMy data = new DataSetMy();
            data.DataTableTag.AddDataTableTagRow(12345678, "正常", "2026-12-10 08:00:00", "2026-12-10 08:00:05");
            data.DataTableTag.AddDataTableTagRow(87654321, "欠压", "2026-12-10 08:00:01", "2026-12-10 08:00:06");
            // A random file name in the temp folder keeps test runs from sharing a file.
            string fileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xls");

            Assert.True(ExcelOperate.ExportExcel(data.DataTableTag, fileName));

            using (FileStream fs = File.OpenRead(fileName))
            {
                ISheet sheet = new HSSFWorkbook(fs).GetSheetAt(0);
                // Every cell must match as text, card numbers included, because ExportExcel writes
                // each cell as a string.
                Assert.Equal(new[] { "卡号", "电压状态", "首次读取时间", "最后读取时间" }, Cells(sheet.GetRow(0)));
                Assert.Equal(new[] { "12345678", "正常", "2026-12-10 08:00:00", "2026-12-10 08:00:05" }, Cells(sheet.GetRow(1)));
                Assert.Equal(new[] { "87654321", "欠压", "2026-12-10 08:00:01", "2026-12-10 08:00:06" }, Cells(sheet.GetRow(2)));
                // Only two data rows follow the header, so row 3 must not exist.
                Assert.Null(sheet.GetRow(3));
            }
            File.Delete(fileName);
        }

        [Fact]
        public void ExportToUnwritablePathFails()
        {
            // The random folder does not exist, so opening the FileStream throws and ExportExcel
            // returns false even for an empty table.
            string fileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "tags.xls");
            Assert.False(ExcelOperate.ExportExcel(new DataSetMy().DataTableTag, fileName));
        }

        private static string[] Cells(IRow row)
        {
            // LastCellNum is one past the last cell index, so here it equals the cell count: 4 for
            // the four columns.
            string[] cells = new string[row.LastCellNum];
            for (int i = 0; i < cells.Length; i++)
            {
                // StringCellValue can be read because every cell was written as a string.
                cells[i] = row.GetCell(i).StringCellValue;
            }
            return cells;
        }
    }
}
