/*
 * Shows a borderless, top-most pop-up with a bold title over the body text at the bottom-left of
 * the primary screen's working area, then fades it in, holds it and fades it out. Show builds the
 * controls, stores the phase lengths and the start time, and starts a 20 ms timer whose ticks set
 * opacity from elapsed time until the form closes itself. If a link is given, clicking the body
 * opens it, and a failed launch is ignored.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace AlertLib
{
    /// <summary>
    /// A borderless pop-up that fades in, stays, fades out and then closes itself.
    /// </summary>
    public class AlertForm : Form
    {
        public enum ShowWay
        {
            BottomLeft
        }

        private Timer timer = new Timer();
        private DateTime shownAt;
        /// <summary>
        /// Phase lengths in milliseconds: fade in, full opacity, fade out.
        /// </summary>
        private int inTime, stayTime, outTime;

        public void Show(string content, string title, ShowWay way, int width, int height,
            int showInTime, int showTime, int showOutTime, string url)
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = SystemColors.Info;
            Size = new Size(width, height);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            if (way == ShowWay.BottomLeft)
                Location = new Point(area.Left, area.Bottom - height);

            Label lblContent = new Label { Text = content, Dock = DockStyle.Fill, Padding = new Padding(8) };
            Label lblTitle = new Label { Text = title, Dock = DockStyle.Top, Height = 28, Padding = new Padding(8, 8, 8, 0),
                Font = new Font(Font, FontStyle.Bold) };
            // The Fill label is added before the Top label so the title docks first and the body
            // fills the rest.
            Controls.Add(lblContent);
            Controls.Add(lblTitle);
            if (!string.IsNullOrEmpty(url))
            {
                lblContent.Cursor = Cursors.Hand;
                lblContent.Click += delegate
                {
                    try
                    {
                        Process.Start(url);
                    }
                    catch (SystemException) { }
                };
            }

            inTime = showInTime;
            stayTime = showTime;
            outTime = showOutTime;
            Opacity = 0;
            shownAt = DateTime.Now;
            timer.Interval = 20;
            timer.Tick += timer_Tick;
            Disposed += delegate { timer.Dispose(); };
            Show();
            timer.Start();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            double elapsed = (DateTime.Now - shownAt).TotalMilliseconds;
            // With 50, 100, 50: at 25 ms opacity is 0.5, from 50 to 150 ms it is 1, at 175 ms 0.5,
            // and from 200 ms the form closes; a zero-length phase is skipped without dividing by
            // it.
            if (elapsed < inTime)
                Opacity = elapsed / inTime;
            else if (elapsed < inTime + stayTime)
                Opacity = 1;
            else if (elapsed < inTime + stayTime + outTime)
                Opacity = 1 - (elapsed - inTime - stayTime) / outTime;
            else
            {
                timer.Stop();
                Close();
            }
        }
    }
}
