/*
 * Main window that listens for reader devices on a TCP port on all interfaces and gives each
 * connection its own tab. Listening starts on Load, on a background thread that accepts
 * connections in a loop and hands each one to the UI thread through BeginInvoke. Closing the form
 * stops the listener, which makes the blocked accept throw and ends that thread. Each tab is named
 * after the remote endpoint, and a client's offline event removes the tab with that name.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace NETRFID
{
    public partial class FormMain : Form
    {
        private TcpListener m_tcpListener;

        public FormMain(int port)
        {
            InitializeComponent();
            // The constructor does not bind the port; a port already in use only shows up when
            // Start runs in FormMain_Load.
            m_tcpListener = new TcpListener(IPAddress.Any, port);
        }

        #region Windows 窗体设计器生成的代码

        private void InitializeComponent()
        {
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(713, 580);
            this.tabControl1.TabIndex = 0;
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(713, 580);
            this.Controls.Add(this.tabControl1);
            this.Name = "FormMain";
            this.Text = "NETRFID 网络读卡器管理";
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TabControl tabControl1;

        private void FormMain_Load(object sender, EventArgs e)
        {
            m_tcpListener.Start();
            Thread thread = new Thread(new ThreadStart(AcceptProc));
            thread.IsBackground = true;
            thread.Start();
        }

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            m_tcpListener.Stop();
        }

        //接受读卡器连接
        private void AcceptProc()
        {
            while (true)
            {
                TcpClient tcpClient;
                try
                {
                    tcpClient = m_tcpListener.AcceptTcpClient();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return;
                }
                // Controls must be created on the UI thread; tcpClient is declared inside the
                // loop, so each queued call captures its own client.
                this.BeginInvoke(new MethodInvoker(delegate { AddClient(tcpClient); }));
            }
        }

        //为读卡器添加一页
        private void AddClient(TcpClient tcpClient)
        {
            string ip = tcpClient.Client.RemoteEndPoint.ToString();
            UserControlClient client = new UserControlClient(tcpClient);
            client.Dock = DockStyle.Fill;
            client.OnOffline += new dgOffline(client_OnOffline);
            TabPage page = new TabPage(ip);
            // client_OnOffline finds pages by this Name, so the offline event must pass this same
            // endpoint text.
            page.Name = ip;
            page.Controls.Add(client);
            tabControl1.TabPages.Add(page);
        }

        //读卡器下线，移除其页
        private void client_OnOffline(string str)
        {
            // The event can be raised off the UI thread, so the call is queued again on the UI
            // thread with the same string.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new dgOffline(client_OnOffline), str);
                return;
            }
            // A name with no page gives null, so a second offline event for the same reader does
            // nothing.
            TabPage page = tabControl1.TabPages[str];
            if (page != null)
            {
                //先移出焦点、改选别页：Mono 的 TabControl 移除含焦点的页会出错，移除选中页后不显示接替的页
                tabControl1.Focus();
                tabControl1.DeselectTab(page);
                tabControl1.TabPages.Remove(page);
                page.Dispose();
            }
        }
    }
}
