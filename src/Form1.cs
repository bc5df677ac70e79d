/*
 * Runs the split from the window: the click handler reads the source path, cache folder and two
 * flags, checks them, then calls SplitterConsole.DoDir on a worker thread and posts the outcome
 * back to the status label. The clear button works on the same static SQLite manager that the
 * split uses to record processed textures.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SplitToHDDDS
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Set by the constructor, so it holds the window created last and gives other code a
        /// static way to reach it.
        /// </summary>
        static public Form1 Instance;

        public Form1()
        {
            InitializeComponent();
            Instance = this;
        }

        private void buttonSplit_Click(object sender, EventArgs e)
        {
            // The control values are read here on the UI thread and captured by the worker lambda,
            // which only touches controls through BeginInvoke.
            string strSource = textBoxSource.Text;
            string strCache = textBoxCache.Text;
            bool bCacheOnly = checkBoxCacheOnly.Checked;
            bool bNotUseCache = checkBoxNotUseCache.Checked;

            // The source may be a folder or a list file; the split is refused only when it is
            // neither.
            if (!Directory.Exists(strSource) && !File.Exists(strSource))
            {
                MessageBox.Show(this, "源目录或list文件不存在: " + strSource, "Warning");
                return;
            }
            if (string.IsNullOrEmpty(strCache))
            {
                MessageBox.Show(this, "请填写Cache目录", "Warning");
                return;
            }

            // Stays disabled until the worker posts its result, so a second click cannot start a
            // second split alongside the first.
            buttonSplit.Enabled = false;
            labelStatus.Text = "拆分中...";

            // WaitHandle.WaitAll 在STA线程(.NET)上不能等待多个句柄, 所以在另一个线程拆分
            Thread thread = new Thread(() =>
            {
                string strResult = "拆分完成";
                try
                {
                    new SplitterConsole().DoDir(strCache, strSource, bCacheOnly, bNotUseCache);
                }
                catch (Exception ex)
                {
                    // Any exception from DoDir ends up as this status text instead of reaching the
                    // thread and ending the process.
                    strResult = "拆分失败: " + ex.Message;
                }
                BeginInvoke(new Action(() =>
                {
                    labelStatus.Text = strResult;
                    buttonSplit.Enabled = true;
                }));
            });
            // A background thread does not keep the process alive once the window closes.
            thread.IsBackground = true;
            thread.Start();
        }

        private void buttonClearRecord_Click(object sender, EventArgs e)
        {
            SplitterConsole.m_SQLiteManager.removeTable();
        }
    }
}
