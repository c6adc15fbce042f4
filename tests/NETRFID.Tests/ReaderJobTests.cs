/*
 * Tests a reader page end to end. Each test starts a fresh main window and a Reader at address 3
 * holding two cards, one normal and one low-voltage, connected over loopback. It then takes the
 * UserControlClient from the single tab. Tests work the page by reflection, setting text boxes and
 * clicking menu items on the UI thread. They then check the reader's recorded state or the page's
 * grid and labels. xUnit builds a new instance per test, so the constructor and Dispose bracket
 * each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DevComponents.DotNetBar;
using RfidReader;
using Xunit;

namespace NETRFID.Tests
{
    //读卡器替身连上主窗口，经读卡器页自己的处理函数操作
    public class ReaderJobTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the window is already listening
        /// when the reader thread connects.
        /// </summary>
        private MainWindow m_window = new MainWindow();
        private Reader m_reader = new Reader();
        private UserControlClient m_page;

        public ReaderJobTests()
        {
            m_reader.m_addr = 3;
            m_reader.m_cards.Add(new KeyValuePair<uint, bool>(12345678, false));
            m_reader.m_cards.Add(new KeyValuePair<uint, bool>(87654321, true));
            Thread thread = new Thread(delegate ()
            {
                // Run blocks for the life of the connection; an IOException when the window closes
                // the socket is swallowed so the background thread just ends.
                try { m_reader.Run("127.0.0.1", m_window.Port); }
                catch (IOException) { }
            });
            thread.IsBackground = true;
            thread.Start();
            // Exactly one tab is expected: the page created for this reader's connection.
            Assert.True(MainWindow.WaitFor(() => m_window.Ui(() => m_window.Tabs.TabPages.Count == 1)));
            m_page = m_window.Ui(() => (UserControlClient)m_window.Tabs.TabPages[0].Controls[0]);
        }

        public void Dispose()
        {
            m_window.Dispose();
        }

        private T Field<T>(string name)
        {
            return MainWindow.Field<T>(m_page, name);
        }

        private string GetText(string textBox)
        {
            return m_window.Ui(() => Field<TextBox>(textBox).Text);
        }

        private void SetText(string textBox, string text)
        {
            m_window.Ui(() => Field<TextBox>(textBox).Text = text);
        }

        private void Pick(string buttonItem)
        {
            // BeginInvoke rather than Invoke: an item that opens a modal message box would keep a
            // blocking Invoke from returning, and CloseMessageBox must run from this thread to
            // close that box.
            m_window.Form.BeginInvoke(new MethodInvoker(Field<ButtonItem>(buttonItem).PerformClick));
        }

        [Fact]
        public void AddressIsReadAndSet()
        {
            Pick("buttonItemGetAddr");
            // The reply arrives over TCP after Pick returns, so the text is polled until it shows
            // address 3.
            Assert.True(MainWindow.WaitFor(() => GetText("textBoxAddr") == "3"));

            SetText("textBoxAddrNew", "9");
            Pick("buttonItemSetAddr");
            // The reader stores the new address before it replies, so once the 提示 box has
            // appeared, m_addr is already 9.
            Assert.Equal("提示", m_window.CloseMessageBox());
            Assert.Equal(9, m_reader.m_addr);
        }

        [Fact]
        public void BadNewAddressSendsNothing()
        {
            // textBoxAddr holds a valid address, so only the new address "abc" is bad input.
            SetText("textBoxAddr", "3");
            SetText("textBoxAddrNew", "abc");
            Pick("buttonItemSetAddr");
            // An empty caption marks the box shown for the invalid new address.
            Assert.Equal("", m_window.CloseMessageBox());
            // The wait gives any command time to arrive; m_nCommands counts every read from the
            // socket, so 0 means nothing was sent.
            Thread.Sleep(300);
            Assert.Equal(0, m_reader.m_nCommands);
        }

        [Fact]
        public void AttenuationIsSetAndRead()
        {
            SetText("textBoxAddr", "3");
            SetText("textBoxSJ", "25");
            Pick("buttonItemSetSJ");
            Assert.Equal("提示", m_window.CloseMessageBox());
            Assert.Equal(25, m_reader.m_sj);

            // Changing the reader's value directly shows that the read really queries the reader
            // instead of keeping the 25 already in the text box.
            m_reader.m_sj = 40;
            Pick("buttonItemGetSJ");
            Assert.True(MainWindow.WaitFor(() => GetText("textBoxSJ") == "40"));
        }

        [Fact]
        public void ReadingFillsGridUntilStopped()
        {
            CheckBox checkBoxStart = Field<CheckBox>("checkBoxStart");
            DataSetMy.DataTableTagDataTable table = Field<DataSetMy>("dataSetMy1").DataTableTag;
            m_window.Ui(() => checkBoxStart.Checked = true);
            // While reading runs, the address and attenuation buttons must both be disabled.
            Assert.False(m_window.Ui(() => Field<ButtonX>("btnAddr").Enabled || Field<ButtonX>("btnSJ").Enabled));

            // Both cards come back in each read frame; card 87654321 carries the low-voltage flag,
            // so its state must read 欠压.
            Assert.True(MainWindow.WaitFor(() => m_window.Ui(() => table.Count == 2)));
            Assert.Equal("12345678 正常,87654321 欠压", m_window.Ui(() => table[0].卡号 + " " + table[0].电压状态 + "," + table[1].卡号 + " " + table[1].电压状态));
            Assert.Equal("卡数：2", m_window.Ui(() => Field<Label>("labelTagCount").Text));

            //再次读到的卡更新原行
            string lastTime = m_window.Ui(() => table[0].最后读取时间);
            // This flips card 12345678 to low voltage; the next frame must update row 0 in place,
            // changing its state and last read time, and must not add a third row.
            m_reader.m_cards[0] = new KeyValuePair<uint, bool>(12345678, true);
            Assert.True(MainWindow.WaitFor(() => m_window.Ui(() => table[0].电压状态 == "欠压" && table[0].最后读取时间 != lastTime)));
            Assert.Equal(2, m_window.Ui(() => table.Count));

            //停止读卡：连接保留，该页仍可读取地址
            m_window.Ui(() => checkBoxStart.Checked = false);
            // The wait gives a dropped connection time to remove the tab before the tab count is
            // checked.
            Thread.Sleep(300);
            Assert.Equal(1, m_window.Ui(() => m_window.Tabs.TabPages.Count));
            Pick("buttonItemGetAddr");
            Assert.True(MainWindow.WaitFor(() => GetText("textBoxAddr") == "3"));
        }

        [Fact]
        public void ClearEmptiesGrid()
        {
            DataSetMy.DataTableTagDataTable table = Field<DataSetMy>("dataSetMy1").DataTableTag;
            // This row is added directly, without the reader, so the clear is shown emptying
            // whatever the table holds.
            m_window.Ui(() => table.AddDataTableTagRow(12345678, "正常", "", ""));
            // Invoke blocks until the click has been handled, so the counts below are checked only
            // after clearing.
            m_window.Form.Invoke(new MethodInvoker(Field<ToolStripMenuItem>("清空ToolStripMenuItem").PerformClick));
            Assert.Equal(0, m_window.Ui(() => table.Count));
            Assert.Equal("卡数：0", m_window.Ui(() => Field<Label>("labelTagCount").Text));
        }
    }
}
