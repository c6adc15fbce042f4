/*
 * Hosts one connected RFID reader in a WinForms control. It sends short binary command frames over
 * the shared TcpClient, polls for the reply, and shows decoded tag reads in a grid bound to
 * DataSetMy.DataTableTag. The address and attenuation menu items run synchronously on the UI
 * thread. The read checkbox starts a worker thread that repeatedly requests tag data, decodes
 * 5-byte records and passes lists of TAGDATA to AddTagData, which marshals onto the UI thread.
 * m_bRunning is the stop flag shared by both threads, and the buttons are disabled while the
 * worker runs so their commands cannot interleave with its traffic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Threading;
using DevComponents.DotNetBar.Controls;
using DevComponents.DotNetBar;
using DevComponents.DotNetBar.Rendering;

namespace NETRFID
{
    /// <summary>
    /// Raised with the reader's remote endpoint text when the reading thread stops because of an
    /// error.
    /// </summary>
    public delegate void dgOffline(String str); //客户端下线
    /// <summary>
    /// Used by AddTagData to re-invoke itself on the UI thread when called from the reading thread.
    /// </summary>
    public delegate void dgAddTagData(List<TAGDATA> data); //添加标签数据
    /// <summary>
    /// One decoded tag read: the 32-bit ID assembled from four decoded bytes, the low-voltage bit
    /// and the local time the reply was parsed.
    /// </summary>
    public struct TAGDATA
    {        
        public uint tagID;      //卡号
        public bool bVoltLow;   //欠压
        public DateTime time;   //接收到的时间
    }
    
    public partial class UserControlClient : UserControl
    {        
        /// <summary>
        /// Written from two threads: set true by ThreadProc when it starts, and set false by
        /// unchecking the checkbox or by Dispose. Each wait loop in the worker re-checks it.
        /// </summary>
        private bool m_bRunning;
        public event dgOffline OnOffline;

        /// <summary>
        /// Left null by the parameterless constructor, so Dispose checks for null before closing
        /// it.
        /// </summary>
        public TcpClient m_tcpClient;

        public UserControlClient() 
        {
            InitializeComponent();
        }

        /// <summary>
        /// Receives an already connected client; every command in this control goes through this
        /// one stream.
        /// </summary>
        public UserControlClient(TcpClient tcpClient)
        {
            InitializeComponent();  
            m_tcpClient = tcpClient;
        }
        protected override void Dispose(bool disposing)
        {
            // Cleared before the socket is closed. A worker whose stream call then throws will
            // exit its loop, see m_bRunning false and skip closing again and raising OnOffline.
            m_bRunning = false;

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (m_tcpClient != null)
            {
                m_tcpClient.Client.Close();
            }

            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            this.panel2 = new System.Windows.Forms.Panel();
            this.labelTagCount = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.checkBoxStart = new System.Windows.Forms.CheckBox();
            this.btnAddr = new DevComponents.DotNetBar.ButtonX();
            this.buttonItemGetAddr = new DevComponents.DotNetBar.ButtonItem();
            this.buttonItemSetAddr = new DevComponents.DotNetBar.ButtonItem();
            this.textBoxAddrNew = new System.Windows.Forms.TextBox();
            this.btnSJ = new DevComponents.DotNetBar.ButtonX();
            this.buttonItemGetSJ = new DevComponents.DotNetBar.ButtonItem();
            this.buttonItemSetSJ = new DevComponents.DotNetBar.ButtonItem();
            this.textBoxSJ = new System.Windows.Forms.TextBox();
            this.textBoxAddr = new System.Windows.Forms.TextBox();
            this.dataGridViewX1 = new DevComponents.DotNetBar.Controls.DataGridViewX();
            this.卡号DataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.电压状态DataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.首次读取时间DataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.最后读取时间DataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.清空ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.导出ExcelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dataSetMy1 = new NETRFID.DataSetMy();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewX1)).BeginInit();
            this.contextMenuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataSetMy1)).BeginInit();
            this.SuspendLayout();
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.labelTagCount);
            this.panel2.Controls.Add(this.label1);
            this.panel2.Controls.Add(this.checkBoxStart);
            this.panel2.Controls.Add(this.btnAddr);
            this.panel2.Controls.Add(this.textBoxAddrNew);
            this.panel2.Controls.Add(this.btnSJ);
            this.panel2.Controls.Add(this.textBoxSJ);
            this.panel2.Controls.Add(this.textBoxAddr);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(705, 62);
            this.panel2.TabIndex = 1;
            // 
            // labelTagCount
            // 
            this.labelTagCount.AutoSize = true;
            this.labelTagCount.Font = new System.Drawing.Font("宋体", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.labelTagCount.ForeColor = System.Drawing.Color.Red;
            this.labelTagCount.Location = new System.Drawing.Point(33, 25);
            this.labelTagCount.Name = "labelTagCount";
            this.labelTagCount.Size = new System.Drawing.Size(42, 14);
            this.labelTagCount.TabIndex = 5;
            this.labelTagCount.Text = "卡数:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(383, 25);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(17, 12);
            this.label1.TabIndex = 4;
            this.label1.Text = "->";
            // 
            // checkBoxStart
            // 
            this.checkBoxStart.AutoSize = true;
            this.checkBoxStart.Location = new System.Drawing.Point(133, 23);
            this.checkBoxStart.Name = "checkBoxStart";
            this.checkBoxStart.Size = new System.Drawing.Size(72, 16);
            this.checkBoxStart.TabIndex = 3;
            this.checkBoxStart.Text = "开始读卡";
            this.checkBoxStart.UseVisualStyleBackColor = true;
            this.checkBoxStart.CheckedChanged += new System.EventHandler(this.checkBoxStart_CheckedChanged);
            // 
            // btnAddr
            // 
            this.btnAddr.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.btnAddr.ColorTable = DevComponents.DotNetBar.eButtonColor.Office2007WithBackground;
            this.btnAddr.Location = new System.Drawing.Point(222, 20);
            this.btnAddr.Name = "btnAddr";
            this.btnAddr.Size = new System.Drawing.Size(95, 23);
            this.btnAddr.SubItems.AddRange(new DevComponents.DotNetBar.BaseItem[] {
            this.buttonItemGetAddr,
            this.buttonItemSetAddr});
            this.btnAddr.TabIndex = 2;
            this.btnAddr.Text = "读卡器地址";
            // 
            // buttonItemGetAddr
            // 
            this.buttonItemGetAddr.ImagePaddingHorizontal = 8;
            this.buttonItemGetAddr.Name = "buttonItemGetAddr";
            this.buttonItemGetAddr.Text = "读取";
            this.buttonItemGetAddr.Click += new System.EventHandler(this.buttonItemGetAddr_Click);
            // 
            // buttonItemSetAddr
            // 
            this.buttonItemSetAddr.ImagePaddingHorizontal = 8;
            this.buttonItemSetAddr.Name = "buttonItemSetAddr";
            this.buttonItemSetAddr.Text = "设置";
            this.buttonItemSetAddr.Click += new System.EventHandler(this.buttonItemSetAddr_Click);
            // 
            // textBoxAddrNew
            // 
            this.textBoxAddrNew.Location = new System.Drawing.Point(406, 21);
            this.textBoxAddrNew.Name = "textBoxAddrNew";
            this.textBoxAddrNew.Size = new System.Drawing.Size(54, 21);
            this.textBoxAddrNew.TabIndex = 1;
            // 
            // btnSJ
            // 
            this.btnSJ.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.btnSJ.ColorTable = DevComponents.DotNetBar.eButtonColor.Office2007WithBackground;
            this.btnSJ.Location = new System.Drawing.Point(497, 20);
            this.btnSJ.Name = "btnSJ";
            this.btnSJ.Size = new System.Drawing.Size(95, 23);
            this.btnSJ.SubItems.AddRange(new DevComponents.DotNetBar.BaseItem[] {
            this.buttonItemGetSJ,
            this.buttonItemSetSJ});
            this.btnSJ.TabIndex = 2;
            this.btnSJ.Text = "衰减值";
            // 
            // buttonItemGetSJ
            // 
            this.buttonItemGetSJ.ImagePaddingHorizontal = 8;
            this.buttonItemGetSJ.Name = "buttonItemGetSJ";
            this.buttonItemGetSJ.Text = "读取";
            this.buttonItemGetSJ.Click += new System.EventHandler(this.buttonItemGetSJ_Click);
            // 
            // buttonItemSetSJ
            // 
            this.buttonItemSetSJ.ImagePaddingHorizontal = 8;
            this.buttonItemSetSJ.Name = "buttonItemSetSJ";
            this.buttonItemSetSJ.Text = "设置";
            this.buttonItemSetSJ.Click += new System.EventHandler(this.buttonItemSetSJ_Click);
            // 
            // textBoxSJ
            // 
            this.textBoxSJ.Location = new System.Drawing.Point(598, 21);
            this.textBoxSJ.Name = "textBoxSJ";
            this.textBoxSJ.Size = new System.Drawing.Size(54, 21);
            this.textBoxSJ.TabIndex = 1;
            // 
            // textBoxAddr
            // 
            this.textBoxAddr.Location = new System.Drawing.Point(323, 21);
            this.textBoxAddr.Name = "textBoxAddr";
            this.textBoxAddr.Size = new System.Drawing.Size(54, 21);
            this.textBoxAddr.TabIndex = 1;
            // 
            // dataGridViewX1
            // 
            this.dataGridViewX1.AllowUserToAddRows = false;
            this.dataGridViewX1.AllowUserToDeleteRows = false;
            this.dataGridViewX1.AutoGenerateColumns = false;
            this.dataGridViewX1.BackgroundColor = System.Drawing.Color.White;
            this.dataGridViewX1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.dataGridViewX1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewX1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.卡号DataGridViewTextBoxColumn,
            this.电压状态DataGridViewTextBoxColumn,
            this.首次读取时间DataGridViewTextBoxColumn,
            this.最后读取时间DataGridViewTextBoxColumn});
            this.dataGridViewX1.ContextMenuStrip = this.contextMenuStrip1;
            this.dataGridViewX1.DataMember = "DataTableTag";
            this.dataGridViewX1.DataSource = this.dataSetMy1;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dataGridViewX1.DefaultCellStyle = dataGridViewCellStyle1;
            this.dataGridViewX1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridViewX1.GridColor = System.Drawing.Color.FromArgb(((int)(((byte)(208)))), ((int)(((byte)(215)))), ((int)(((byte)(229)))));
            this.dataGridViewX1.HighlightSelectedColumnHeaders = false;
            this.dataGridViewX1.Location = new System.Drawing.Point(0, 62);
            this.dataGridViewX1.MultiSelect = false;
            this.dataGridViewX1.Name = "dataGridViewX1";
            this.dataGridViewX1.ReadOnly = true;
            this.dataGridViewX1.RowTemplate.Height = 23;
            this.dataGridViewX1.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridViewX1.Size = new System.Drawing.Size(705, 492);
            this.dataGridViewX1.TabIndex = 2;
            // 
            // 卡号DataGridViewTextBoxColumn
            // 
            this.卡号DataGridViewTextBoxColumn.DataPropertyName = "卡号";
            this.卡号DataGridViewTextBoxColumn.HeaderText = "卡号";
            this.卡号DataGridViewTextBoxColumn.Name = "卡号DataGridViewTextBoxColumn";
            this.卡号DataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // 电压状态DataGridViewTextBoxColumn
            // 
            this.电压状态DataGridViewTextBoxColumn.DataPropertyName = "电压状态";
            this.电压状态DataGridViewTextBoxColumn.HeaderText = "电压状态";
            this.电压状态DataGridViewTextBoxColumn.Name = "电压状态DataGridViewTextBoxColumn";
            this.电压状态DataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // 首次读取时间DataGridViewTextBoxColumn
            // 
            this.首次读取时间DataGridViewTextBoxColumn.DataPropertyName = "首次读取时间";
            this.首次读取时间DataGridViewTextBoxColumn.HeaderText = "首次读取时间";
            this.首次读取时间DataGridViewTextBoxColumn.Name = "首次读取时间DataGridViewTextBoxColumn";
            this.首次读取时间DataGridViewTextBoxColumn.ReadOnly = true;
            this.首次读取时间DataGridViewTextBoxColumn.Width = 140;
            // 
            // 最后读取时间DataGridViewTextBoxColumn
            // 
            this.最后读取时间DataGridViewTextBoxColumn.DataPropertyName = "最后读取时间";
            this.最后读取时间DataGridViewTextBoxColumn.HeaderText = "最后读取时间";
            this.最后读取时间DataGridViewTextBoxColumn.Name = "最后读取时间DataGridViewTextBoxColumn";
            this.最后读取时间DataGridViewTextBoxColumn.ReadOnly = true;
            this.最后读取时间DataGridViewTextBoxColumn.Width = 140;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.清空ToolStripMenuItem,
            this.导出ExcelToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(125, 48);
            // 
            // 清空ToolStripMenuItem
            // 
            this.清空ToolStripMenuItem.Name = "清空ToolStripMenuItem";
            this.清空ToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.清空ToolStripMenuItem.Text = "清空";
            this.清空ToolStripMenuItem.Click += new System.EventHandler(this.清空ToolStripMenuItem_Click);
            // 
            // 导出ExcelToolStripMenuItem
            // 
            this.导出ExcelToolStripMenuItem.Name = "导出ExcelToolStripMenuItem";
            this.导出ExcelToolStripMenuItem.Size = new System.Drawing.Size(124, 22);
            this.导出ExcelToolStripMenuItem.Text = "导出Excel";
            this.导出ExcelToolStripMenuItem.Click += new System.EventHandler(this.导出ExcelToolStripMenuItem_Click);
            // 
            // dataSetMy1
            // 
            this.dataSetMy1.DataSetName = "DataSetMy";
            this.dataSetMy1.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // UserControlClient
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(194)))), ((int)(((byte)(217)))), ((int)(((byte)(247)))));
            this.Controls.Add(this.dataGridViewX1);
            this.Controls.Add(this.panel2);
            this.Name = "UserControlClient";
            this.Size = new System.Drawing.Size(705, 554);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewX1)).EndInit();
            this.contextMenuStrip1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataSetMy1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panel2;
        private ButtonX btnSJ;
        private ButtonX btnAddr;
        private System.Windows.Forms.TextBox textBoxSJ;
        private System.Windows.Forms.TextBox textBoxAddrNew;
        private System.Windows.Forms.TextBox textBoxAddr;
        private DataGridViewX dataGridViewX1;
        private System.Windows.Forms.CheckBox checkBoxStart;
        private ButtonItem buttonItemGetAddr;
        private ButtonItem buttonItemSetAddr;
        private System.Windows.Forms.Label label1;
        private ButtonItem buttonItemGetSJ;
        private ButtonItem buttonItemSetSJ;
        private System.Windows.Forms.DataGridViewTextBoxColumn 卡号DataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn 电压状态DataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn 首次读取时间DataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn 最后读取时间DataGridViewTextBoxColumn;
        private DataSetMy dataSetMy1;
        private System.Windows.Forms.Label labelTagCount;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem 清空ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 导出ExcelToolStripMenuItem;
    
        private void checkBoxStart_CheckedChanged(object sender, EventArgs e)
        {
            // Disabling the address and attenuation buttons keeps their request/reply polling from
            // reading bytes that belong to the worker's replies. Unchecking only clears the flag,
            // and the worker still drains its current reply before exiting.
            if (checkBoxStart.Checked)
            {
                this.btnSJ.Enabled = false;
                this.btnAddr.Enabled = false;
                Thread thread = new Thread(new ThreadStart(ThreadProc));
                thread.Start();
            }
            else
            {
                this.btnAddr.Enabled = true;
                this.btnSJ.Enabled = true;
                m_bRunning = false;
            }            
        }
        
        /// <summary>
        /// Blocks the UI thread for up to about one second (20 polls of 50 ms). The expected reply
        /// is FF FF addr EE EE, with the address at index 2. A timeout leaves the text box
        /// unchanged without any message.
        /// </summary>
        private void buttonItemGetAddr_Click(object sender, EventArgs e)
        {
            byte[] sendBuf = new byte[] { 0xFF, 0xFF, 0x08,  0xEE, 0xEE };
            NetworkStream networkStream;
            try
            {
                networkStream = m_tcpClient.GetStream();
                networkStream.Write(sendBuf, 0, sendBuf.Length);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            for (int i = 0; i < 20; i++)
            {
                // Reads only once at least a whole 5-byte frame is buffered, so a partial reply is
                // picked up on a later poll. Everything available is read, so extra bytes after
                // the frame are consumed too.
                int n = m_tcpClient.Available;
                if (n >= 5)
                {
                    byte[] buf = new byte[n];
                    try
                    {
                        int nn = networkStream.Read(buf, 0, n);
                        if (nn >= 5)
                        {
                            if (buf[0] == 0xFF && buf[1] == 0xFF && buf[3] == 0xEE && buf[4] == 0xEE)
                            {
                                byte addr = buf[2];
                                textBoxAddr.Text = addr.ToString();
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A read failure ends polling quietly; only the earlier write failure is
                        // shown to the user.
                        Console.WriteLine(ex.Message);
                        break;
                    }
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Both boxes must hold a decimal 0–255. Otherwise byte.Parse throws and the message is
        /// shown before anything is sent.
        /// </summary>
        private void buttonItemSetAddr_Click(object sender, EventArgs e)
        {
            byte addr = 0;
            byte new_addr = 0;
            try
            {
                addr = byte.Parse(this.textBoxAddr.Text.Trim());
                new_addr = byte.Parse(this.textBoxAddrNew.Text.Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            // Frame layout is [current address, length 5, command C8, new address, 03]. For
            // example, changing address 1 to 7 sends 01 05 C8 07 03.
            byte[] sendBuf = new byte[] { 0x00, 0x05, 0xc8, 0x00, 0x03 };
            sendBuf[0] = addr;
            sendBuf[3] = new_addr;
            NetworkStream networkStream;
            try
            {
                networkStream = m_tcpClient.GetStream();
                networkStream.Write(sendBuf, 0, sendBuf.Length);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            for (int i = 0; i < 20; i++)
            {
                int n = m_tcpClient.Available;
                if (n >= 5)
                {
                    byte[] buf = new byte[n];
                    try
                    {
                        int nn = networkStream.Read(buf, 0, n);
                        if (nn >= 5)
                        {
                            // Success requires the reply to echo the new address at index 2. If no
                            // matching reply arrives within about one second, no message appears.
                            if (buf[0] == 0xFF && buf[1] == 0xFF && buf[2] == new_addr && buf[3] == 0xEE && buf[4] == 0xEE)
                            {                                
                                MessageBox.Show("设置地址成功！","提示");
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        break;
                    }
                }
                Thread.Sleep(50);
            }
        }

        private void buttonItemGetSJ_Click(object sender, EventArgs e)
        {
            byte addr = 0;
            try
            {
                addr = byte.Parse(this.textBoxAddr.Text.Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            // Frame is [address, length 4, command 4C, 03]. The write length comes from byte 1, so
            // the four bytes are sent.
            byte[] sendBuf = new byte[] { 0x00, 0x04, 0x4C, 0x03 };
            sendBuf[0] = addr;
            NetworkStream networkStream;
            try
            {
                networkStream = m_tcpClient.GetStream();
                networkStream.Write(sendBuf, 0, sendBuf[1]);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            for (int i = 0; i < 20; i++)
            {
                int n = m_tcpClient.Available;
                if (n >= 6)
                {
                    byte[] buf = new byte[n];
                    try
                    {
                        int nn = networkStream.Read(buf, 0, n);
                        if (nn >= 6)
                        {
                            // The attenuation reply is six bytes, FF FF ? value EE EE. The value
                            // is taken from index 3, and index 2 is not checked.
                            if (buf[0] == 0xFF && buf[1] == 0xFF && buf[4] == 0xEE && buf[5] == 0xEE)
                            {
                                byte sj = buf[3];
                                textBoxSJ.Text = sj.ToString();
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        break;
                    }
                }
                Thread.Sleep(50);
            }
        }

        private void buttonItemSetSJ_Click(object sender, EventArgs e)
        {
            byte addr = 0;
            byte shuaijian = 0;
            try
            {
                addr = byte.Parse(this.textBoxAddr.Text.Trim());
                shuaijian = byte.Parse(this.textBoxSJ.Text.Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            // Frame is [address, length 5, command CC, attenuation, 03], sent using byte 1 as its
            // length. Success requires the 6-byte reply to echo the attenuation at index 3.
            byte[] sendBuf = new byte[] {0x00, 0x05, 0xCC, 0x00,  0x03};
            sendBuf[0] = addr;
            sendBuf[3] = shuaijian;
            NetworkStream networkStream;
            try
            {
                networkStream = m_tcpClient.GetStream();
                networkStream.Write(sendBuf, 0, sendBuf[1]);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            for (int i = 0; i < 20; i++)
            {
                int n = m_tcpClient.Available;
                if (n >= 6)
                {
                    byte[] buf = new byte[n];
                    try
                    {
                        int nn = networkStream.Read(buf, 0, n);
                        if (nn >= 6)
                        {
                            if (buf[0] == 0xFF && buf[1] == 0xFF && buf[3] == shuaijian && buf[4] == 0xEE && buf[5] == 0xEE)
                            {
                                MessageBox.Show("设置衰减成功！", "提示");
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        break;
                    }
                }
                Thread.Sleep(50);
            }
        }
    
        /// <summary>
        /// Runs on the worker thread started by the checkbox. If ReadAddr returns 0, whether from a
        /// failure, a timeout or an actual address of 0, the thread returns before any tag reading.
        /// </summary>
        private void ThreadProc()
        {
            m_bRunning = true;
            byte addr = ReadAddr();
            if (addr == 0)
            {
                Console.WriteLine("读取地址失败！");
                return;
            }
            Console.WriteLine("地址:" + addr.ToString());

            // Read-tag command [address, length 4, command 56, 03]. The same buffer is resent on
            // every cycle below.
            byte[] sendBuf ={ 0x00, 0x04, 0x56, 0x03 };
            sendBuf[0] = addr;
           
            // Replies accumulate in this 4096-byte buffer. Each Read is clamped to the free space,
            // so a longer reply stops growing nData at 4096.
            byte[] bufData = new byte[4096];
            int nData = 0;
            try
            {                
                NetworkStream networkStream = m_tcpClient.GetStream();
                // This first request and its drain (up to 100 polls, about 5 s) are outside the
                // main loop. Any error here is swallowed, and reading continues anyway.
                networkStream.Write(sendBuf, 0, 4);

                nData = 0;
                Thread.Sleep(50);
                for (int i = 0; i < 100; i++) //停止读卡时也读完本次应答
                {
                    int n = Math.Min(m_tcpClient.Available, bufData.Length - nData);
                    if (n > 0)
                    {
                        int nn = networkStream.Read(bufData, nData, n);
                        nData += nn;
                        // Stops collecting once six bytes are in and either the header is not FF
                        // FF addr or the buffer ends with EE EE.
                        if (nData >= 6 && (bufData[0] != 0xFF || bufData[1] != 0xFF || bufData[2] != addr || (bufData[nData - 2] == 0xEE && bufData[nData - 1] == 0xEE)))
                        {
                            break;
                        }
                    }
                    Thread.Sleep(50);
                }
            }
            catch { }

            // Captured before the loop so OnOffline still has the endpoint text after the socket
            // is closed at the end.
            string ip = m_tcpClient.Client.RemoteEndPoint.ToString();
            Console.WriteLine(m_tcpClient.Client.RemoteEndPoint.ToString() + " start... " + DateTime.Now.ToString());

            byte[] authtable ={//128
                            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,  0x00, 0x00 };
            // Scratch for one record, reused for every record. Index 0 holds flags and a count
            // nibble, and indices 1–4 hold the ID bytes.
            byte[] plain = new byte[5];
            while (m_bRunning)
            {   
                // Waits about 500 ms between requests in 50 ms steps, so a stop request is noticed
                // within one step.
                for (int i = 0; i < 10 && m_bRunning; i++)
                { 
                    Thread.Sleep(50);
                }
                try
                {
                    NetworkStream networkStream = m_tcpClient.GetStream();
                    networkStream.Write(sendBuf, 0, 4);
                        
                    nData = 0;
                    Print(sendBuf, 0, 4);

                    Thread.Sleep(50);
                    // Up to 200 polls of 50 ms per reply. Breaking out without a terminator simply
                    // starts the next cycle with nData reset to 0.
                    for (int i = 0; i < 200; i++) //停止读卡时也读完本次应答，免得残留数据扰乱地址、衰减值的读写
                    { 
                        int n = Math.Min(m_tcpClient.Available, bufData.Length - nData);
                        if (n > 0)
                        { 
                            int nn = networkStream.Read(bufData,nData,n);
                            Print(bufData, nData, nn);
                            nData += nn;
                            if (nData >= 6)
                            {
                                // A reply not starting FF FF addr is abandoned at once instead of
                                // being parsed.
                                if (bufData[0] != 0xFF || bufData[1] != 0xFF || bufData[2] != addr)
                                {
                                    break;
                                }
                                else
                                {
                                    if (bufData[nData - 2] == 0xEE && bufData[nData - 1] == 0xEE)
                                    {
                                        List<TAGDATA> list = new List<TAGDATA>();
                                        // Records are 5 bytes each, starting after a 4-byte header
                                        // and ending before the EE EE tail. A reply of 6 + 5k
                                        // bytes yields k records. With nData = 16, j takes 4 and 9
                                        // and the loop stops at 14.
                                        for (int j = 4; j < nData - 6; j += 5)
                                        {
                                            // Both table indices are 4-bit fields of the record's
                                            // first byte, (b0 >> 2) & 0x0F and b0 & 0x0F, so they
                                            // stay within the 16-entry table. plain[0] is unmasked
                                            // with plain[4] before the fixed XOR below is applied
                                            // to plain[4].
                                            plain[4] = (byte)(authtable[( (bufData[j] >> 2) & 0x0f)] ^ bufData[j + 4]);
                                            plain[3] = bufData[j + 3];
                                            plain[2] = (byte)(authtable[(bufData[j] & 0x0f)] ^ bufData[j + 2]);
                                            plain[1] = bufData[j + 1];
                                            plain[0] = (byte)(bufData[j] ^ (plain[4] & 0x7f));	// 高字节
                                            plain[1] ^= (104);
                                            plain[2] ^= (81);
                                            plain[3] ^= (70);
                                            plain[4] ^= (89);
                                            // Only records whose low nibble of plain[0] is 0 are
                                            // kept. Bit 7 of plain[0] is the low-voltage flag.
                                            byte num = (byte)(plain[0] & 0x0f);
                                            if (num == 0)
                                            {
                                                bool bVoltLow = ((plain[0] & 0x80) == 0x80);
                                                // The ID is plain[1..4] big-endian. For example,
                                                // plain = 80 00 01 02 03 gives num 0, bVoltLow true
                                                // and tagID 0x00010203 = 66051.
                                                uint tagID = plain[1];
                                                tagID <<= 8;
                                                tagID |= plain[2];
                                                tagID <<= 8;
                                                tagID |= plain[3];
                                                tagID <<= 8;
                                                tagID |= plain[4];
                                                TAGDATA tagData = new TAGDATA();
                                                tagData.tagID = tagID;
                                                tagData.bVoltLow = bVoltLow;
                                                tagData.time = DateTime.Now;
                                                list.Add(tagData);
                                            }
                                        }
                                        if (list.Count > 0)
                                        {
                                            // Called once per reply with all of its accepted
                                            // records. A reply with none leaves the grid
                                            // untouched.
                                            AddTagData(list);
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                        Thread.Sleep(50);
                    }
                }
                catch(Exception ex)
                {
                    Console.WriteLine(ex);
                    // Any stream or socket exception ends reading entirely. m_bRunning is still
                    // true in that case, which selects the disconnect branch below.
                    break;
                }
            }

            Console.WriteLine(" stop... " + DateTime.Now.ToString());
            // Reached with m_bRunning still true only after an exception, because a user stop
            // clears it first. The socket is closed and the owner is told through OnOffline.
            if (m_bRunning) //读卡出错才断开；用户停止读卡时保留连接，仍可读取、设置地址和衰减值
            {
                m_tcpClient.Client.Close();
                if (OnOffline!=null)
                {
                    OnOffline(ip);
                }
            }
        }

        /// <summary>
        /// Sends the same FF FF 08 EE EE query as the address button and polls up to about one
        /// second. It returns the address byte from a matching reply, or 0 on a write or read
        /// error, on a timeout, or when stopped early through m_bRunning.
        /// </summary>
        private byte ReadAddr()
        {
            byte addr = 0;
            byte[] sendBuf = new byte[] { 0xFF, 0xFF, 0x08, 0xEE, 0xEE };
            NetworkStream networkStream;
            try
            {
                networkStream = m_tcpClient.GetStream();
                networkStream.Write(sendBuf, 0, sendBuf.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 0;
            }
            for (int i = 0; i < 20 && m_bRunning; i++)
            {
                int n = m_tcpClient.Available;
                if (n >= 5)
                {
                    byte[] buf = new byte[n];
                    try
                    {
                        int nn = networkStream.Read(buf, 0, n);
                        if (nn >= 5)
                        {
                            if (buf[0] == 0xFF && buf[1] == 0xFF && buf[3] == 0xEE && buf[4] == 0xEE)
                            {
                                addr = buf[2];
                                break;
                            }
                        }
                    }
                    catch
                    {
                       return 0;
                    }
                }
                Thread.Sleep(50);
            }

            return addr;
        }
        
        //添加标签数据
        private void AddTagData(List<TAGDATA> listTag)
        {            
            // The worker thread cannot touch the grid or its DataSet directly. Invoke runs this
            // method again on the UI thread and blocks the worker until the rows are updated.
            if (this.dataGridViewX1.InvokeRequired)
            {
                dgAddTagData d = new dgAddTagData(AddTagData);
                this.Invoke(d,listTag);
            }
            else
            {
                for (int i = 0; i < listTag.Count; i++)
                {
                    // A tag seen for the first time gets a row whose first and last read times are
                    // equal. A known tag only has its voltage state and last read time
                    // overwritten.
                    int index = FindTag(listTag[i].tagID);
                    if (index < 0)
                    {
                        dataSetMy1.DataTableTag.AddDataTableTagRow(listTag[i].tagID,
                            listTag[i].bVoltLow ? "欠压" : "正常",
                            listTag[i].time.ToString(),
                            listTag[i].time.ToString());
                    }
                    else
                    {
                        dataSetMy1.DataTableTag[index].电压状态 = listTag[i].bVoltLow ? "欠压" : "正常";
                        dataSetMy1.DataTableTag[index].最后读取时间 = listTag[i].time.ToString();
                    }
                }
                labelTagCount.Text = string.Format("卡数：{0}", dataSetMy1.DataTableTag.Count);
            }
        }

        //查找标签
        private int FindTag(uint tagID)
        {
            // Linear scan over all rows, comparing 卡号 with the tag ID. It returns the index of the
            // first match, or -1 when absent, as when the table was just cleared.
            for (int i = 0; i < dataSetMy1.DataTableTag.Count; i++)
            {
                uint tag = dataSetMy1.DataTableTag[i].卡号;
                if (tagID == tag)
                {
                    return i;
                }
            }
            return -1;
        }

        //清空
        private void 清空ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // After clearing, the next reads of any tag are treated as first reads again, so their
            // first read time restarts.
            dataSetMy1.DataTableTag.Clear();
            labelTagCount.Text = string.Format("卡数：{0}", dataSetMy1.DataTableTag.Count);
        }

        //导出
        private void 导出ExcelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Excel 文件(*.xls)|*.xls|所有文件(*.*)|*.*";
            saveFileDialog.FilterIndex = 1;
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                string fileName = saveFileDialog.FileName;
                try
                {
                    // Any existing file is deleted first, and the export is not attempted if that
                    // deletion fails.
                    if (System.IO.File.Exists(fileName))
                    {
                        System.IO.File.Delete(fileName);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return;
                }
                System.Threading.Thread.Sleep(100);

                // ExcelOperate.ExportExcel reports the outcome by its return value, which picks
                // the message shown.
                if (ExcelOperate.ExportExcel(dataSetMy1.DataTableTag,fileName))
                {
                    MessageBox.Show("数据导出成功!");
                }
                else
                {
                    MessageBox.Show("数据导出失败");
                }               
            }
        }

        /// <summary>
        /// Console hex dump of len bytes starting at offIndex, each as two uppercase digits and a
        /// space. For example, 01 AB becomes "01 AB ".
        /// </summary>
        private void Print(byte[] buf, int offIndex, int len)
        {
            for (int i = 0; i < len; i++)
            {                
                Console.Write("{0:X2} ", buf[offIndex + i]);
            }
            Console.WriteLine();
        }
    }
}
