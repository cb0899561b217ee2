using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace RevitExporter
{
    // The export's progress: a bar up to the number of elements that follows Module1.nElementsBegun, and Cancel.
    class MyFormProgress : Form
    {
        // Set by Cancel; the export reads it before each element.
        public volatile bool m_bCancel = false;

        private volatile bool m_bFinished = false;
        private ProgressBar progressBar = new ProgressBar();
        internal Button buttonCancel = new Button();
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private ManualResetEvent closed = new ManualResetEvent(false);

        public MyFormProgress(int count)
        {
            Text = "导出模型";
            ClientSize = new Size(384, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            progressBar.SetBounds(12, 12, 360, 23);
            progressBar.Maximum = Math.Max(count, 1);
            buttonCancel.SetBounds(297, 45, 75, 23);
            buttonCancel.Text = "取消";
            buttonCancel.Click += (sender, e) => m_bCancel = true;
            Controls.Add(progressBar);
            Controls.Add(buttonCancel);

            // The export runs on another thread: the dialog polls its count, and closes once the export has finished.
            timer.Interval = 100;
            timer.Tick += (sender, e) =>
            {
                progressBar.Value = Math.Min(Module1.nElementsBegun, progressBar.Maximum);
                if (m_bFinished)
                {
                    timer.Stop();
                    Close();
                }
            };
            // Started once the dialog's thread has its message queue.
            Load += (sender, e) => timer.Start();
            FormClosed += (sender, e) => closed.Set();
        }

        // Called from the export's thread; returns once the dialog has closed, so that dialogs of two exports never
        // run at once.
        public void Finish()
        {
            m_bFinished = true;
            closed.WaitOne();
        }
    }
}
