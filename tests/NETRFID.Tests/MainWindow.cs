/*
 * Test fixture that runs FormMain on its own STA thread with its own message loop, so tests on the
 * xUnit thread drive it through Invoke. It first finds a free loopback port by binding port 0,
 * then waits up to 20 seconds for the form's Load. Helpers read private fields by reflection, poll
 * conditions, and find and close a message box. Parallel test runs are turned off, because every
 * instance opens a real window and a real port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NETRFID.Tests
{
    //在自己的界面线程上运行主窗口，监听一个空闲端口
    public class MainWindow : IDisposable
    {
        public FormMain Form;
        public int Port;
        private Thread m_uiThread;

        public MainWindow()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 makes the OS choose a free port, which is released at once so FormMain can
            // listen on it.
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ManualResetEvent loaded = new ManualResetEvent(false);
            m_uiThread = new Thread(delegate ()
            {
                Form = new FormMain(Port);
                // This handler is added after the one that InitializeComponent wires, so when it
                // fires the listener has already started and connections can succeed.
                Form.Load += delegate { loaded.Set(); };
                Application.Run(Form);
            });
            m_uiThread.SetApartmentState(ApartmentState.STA);
            m_uiThread.IsBackground = true;
            m_uiThread.Start();
            Assert.True(loaded.WaitOne(20000));
        }

        public TabControl Tabs
        {
            get { return Field<TabControl>(Form, "tabControl1"); }
        }

        public T Ui<T>(Func<T> func)
        {
            // Runs func on the UI thread and blocks until it returns; an exception thrown there is
            // rethrown here by Invoke.
            return (T)Form.Invoke(func);
        }

        //等到弹出消息框，关闭它并返回其标题
        public string CloseMessageBox()
        {
            Form box = null;
            Assert.True(WaitFor(delegate
            {
                box = Ui(delegate
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        // Any open form other than the main window counts as the message box.
                        if (form != Form) return form;
                    }
                    return null;
                });
                return box != null;
            }));
            return Ui(delegate { string caption = box.Text; box.Close(); return caption; });
        }

        public static T Field<T>(object obj, string name)
        {
            return (T)obj.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
        }

        public static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times, 100 ms apart, so it gives up with false after about 10
            // seconds.
            for (int i = 0; i < 100; i++)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            // Closing on the UI thread ends Application.Run there, and the form's FormClosing
            // handler stops the listener.
            Form.Invoke(new MethodInvoker(Form.Close));
            m_uiThread.Join(5000); //Mono 偶尔在窗口关闭后仍不退出消息循环，界面线程为后台线程，不再等它
        }
    }
}
