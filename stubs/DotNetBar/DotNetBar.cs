// 替身：代替商业控件库 DevComponents DotNetBar，只含 UserControlClient 用到的成员，
// 外观是普通的 WinForms 控件。
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
    public enum eButtonColor
    {
        Office2007WithBackground
    }

    //菜单项
    public class BaseItem
    {
        public string Name;
        public string Text;
        public event EventHandler Click;

        //选中此项
        public void PerformClick()
        {
            if (Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }
    }

    public class ButtonItem : BaseItem
    {
        public int ImagePaddingHorizontal;
    }

    //单击时下拉子项菜单的按钮
    public class ButtonX : Button
    {
        private List<BaseItem> m_subItems = new List<BaseItem>();
        private ContextMenuStrip m_menu = new ContextMenuStrip();

        public eButtonColor ColorTable;

        public List<BaseItem> SubItems
        {
            get { return m_subItems; }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            m_menu.Items.Clear();
            foreach (BaseItem item in m_subItems)
            {
                m_menu.Items.Add(item.Text, null, delegate { item.PerformClick(); });
            }
            m_menu.Show(this, 0, this.Height);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_menu.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

namespace DevComponents.DotNetBar.Controls
{
    public class DataGridViewX : DataGridView
    {
        /// <summary>
        /// Here this is a plain field that changes nothing on screen, unlike the library, where it
        /// controls whether the headers of selected columns are highlighted.
        /// </summary>
        public bool HighlightSelectedColumnHeaders;
    }
}

namespace DevComponents.DotNetBar.Rendering
{
    //UserControlClient 引用此命名空间，但不用其中的类型
    public static class Placeholder
    {
    }
}
