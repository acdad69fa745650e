/*
 * Tests FormHide against a local HttpListener that serves a version XML and a notice JSON, with a
 * conf.config in a temporary folder that FormHide finds through a redirected ProgramFiles
 * variable. Each test sets the bodies, shows a FormHide, and pumps messages on its own thread
 * until an alert or prompt opens or the form is disposed. Dispose closes the server, disposes
 * every open form and deletes the folder. Parallel runs are turned off for the assembly, since
 * tests share environment variables and Application.OpenForms.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AlertLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace frmHCT.Tests
{
    public class FormHideTests : IDisposable
    {
        // A port for each test, so that an earlier test's update thread, still running, can't
        // reach this test's server.
        private static int lastPort = 8765;
        /// <summary>
        /// Each instance takes the next port, for example 8766 then 8767.
        /// </summary>
        private readonly string Prefix = "http://127.0.0.1:" + Interlocked.Increment(ref lastPort) + "/";
        private readonly HttpListener server = new HttpListener();
        /// <summary>
        /// An empty body makes the server answer 404.
        /// </summary>
        private string versionXml = "", noticeJson = "";
        /// <summary>
        /// Raised on the server thread and read by waiting tests, so it is incremented with
        /// Interlocked.
        /// </summary>
        private int noticeRequests;
        private readonly string root = Path.Combine(Path.GetTempPath(), "frmHCT-" + Guid.NewGuid().ToString("N"));

        public FormHideTests()
        {
            // conf.config where GetConfigValue looks: "<ProgramFiles> (x86)\CTIbackup\conf.config".
            string dir = Directory.CreateDirectory(Path.Combine(root, "pf (x86)", "CTIbackup")).FullName;
            File.WriteAllText(Path.Combine(dir, "conf.config"),
                "<configuration><appSettings>" +
                "<add key=\"Url\" value=\"" + Prefix + "\" />" +
                "<add key=\"HNCAprojectname\" value=\"frmHCT\" />" +
                "<add key=\"IsStartGetHNCAnotify\" value=\"Checked\" />" +
                "<add key=\"HNCAnotifyUrl\" value=\"" + Prefix + "notice.json\" />" +
                "</appSettings></configuration>");
            // With ProgramFiles at <root>\pf, the looked-up folder becomes <root>\pf
            // (x86)\CTIbackup, inside the temporary tree.
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(root, "pf"));

            server.Prefixes.Add(Prefix);
            server.Start();
            // A background thread, so a listener blocked in GetContext does not keep the test
            // process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Blocks until a request arrives; once Dispose closes the listener this throws
                    // and the catch ends the loop.
                    HttpListenerContext ctx = server.GetContext();
                    bool notice = ctx.Request.Url.AbsolutePath == "/notice.json";
                    string body = notice ? noticeJson : versionXml;
                    if (notice)
                        Interlocked.Increment(ref noticeRequests);
                    ctx.Response.StatusCode = body.Length > 0 ? 200 : 404;
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            server.Close();
            // A test may have turned the cross-thread check on, so it is turned off before the
            // forms are disposed.
            Control.CheckForIllegalCrossThreadCalls = false;
            // ToList takes a snapshot, since disposing a form removes it from OpenForms; Invoke
            // runs each Dispose on the form's own thread.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                f.Invoke(new Action(f.Dispose));
            Directory.Delete(root, true);
        }

        private static Form OpenForm(Func<Form, bool> match)
        {
            return Application.OpenForms.Cast<Form>().FirstOrDefault(match);
        }

        /// <summary>
        /// DoEvents lets this thread's timers and invoked calls run while waiting; the last call to
        /// done decides the result, so PumpUntil(() =&gt; false, 500) just pumps for half a second.
        /// </summary>
        private static bool PumpUntil(Func<bool> done, int ms = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        /// <summary>
        /// Builds a complete notice whose type decides, per the tests below, whether an alert
        /// shows.
        /// </summary>
        private static string Notice(string type)
        {
            return "{\"type\":\"" + type + "\",\"title\":\"维护通知\",\"description\":\"周六停机\"," +
                "\"link\":\"\",\"pubtime\":\"2026-12-13\",\"id\":\"7\"}";
        }

        [Fact]
        public void GetConfigValueReadsAKeyAndGivesEmptyForAMissingOne()
        {
            Assert.Equal(Prefix, FormHide.GetConfigValue("conf.config", "Url"));
            // A missing key gives an empty string, not null.
            Assert.Equal("", FormHide.GetConfigValue("conf.config", "NoSuchKey"));
        }

        [Fact]
        public void NoticeOfTheConfiguredProjectShowsAnAlert()
        {
            noticeJson = Notice("frmHCT");
            FormHide form = new FormHide();
            form.Show();
            Assert.True(PumpUntil(() => OpenForm(f => f is AlertForm) != null));
            Form alert = OpenForm(f => f is AlertForm);
            Assert.Contains(alert.Controls.Cast<Control>(), c => c.Text == "维护通知");
            Assert.Contains(alert.Controls.Cast<Control>(), c => c.Text == "周六停机");
        }

        [Fact]
        public void NoticeOfAnotherProjectShowsNoAlert()
        {
            noticeJson = Notice("other");
            FormHide form = new FormHide();
            form.Show();
            // Waiting for the request proves the notice was fetched; the extra half second gives a
            // wrongly shown alert time to appear.
            Assert.True(PumpUntil(() => noticeRequests > 0));
            PumpUntil(() => false, 500);
            Assert.Null(OpenForm(f => f is AlertForm));
        }

        [Fact]
        public void AnUnreadableNoticeIsPassedOverAndOneLackingKeysStillAlerts()
        {
            // Cut-off JSON must raise neither an error nor an alert; the second notice omits link,
            // pubtime and id and still alerts.
            noticeJson = "{\"type\":";
            new FormHide().Show();
            Assert.True(PumpUntil(() => noticeRequests > 0));
            PumpUntil(() => false, 500);
            noticeJson = "{\"type\":\"frmHCT\",\"title\":\"维护通知\",\"description\":\"周六停机\"}";
            new FormHide().Show();
            Assert.True(PumpUntil(() => OpenForm(f => f is AlertForm) != null));
        }

        [Fact]
        public void ADifferentServedVersionPromptsAndYesClosesTheForm()
        {
            versionXml = "<AutoUpdater><UpdateVersion Version=\"1.0.0.1\" /></AutoUpdater>";
            FormHide form = new FormHide();
            form.Show();
            Assert.True(PumpUntil(() => OpenForm(f => f.Text == "系统提示") != null));
            Form prompt = OpenForm(f => f.Text == "系统提示");
            // As under a debugger: a form touched from another thread throws. Mono itself touches
            // forms across threads while the prompt's loop starts and its first window events are
            // read, so the check is set after that, from within the prompt's loop.
            PumpUntil(() => false, 500);
            prompt.Invoke(new Action(() =>
            {
                Control.CheckForIllegalCrossThreadCalls = true;
                prompt.DialogResult = DialogResult.Yes;
            }));
            // Answering Yes to the prompt must lead to the form being disposed.
            Assert.True(PumpUntil(() => form.IsDisposed));
        }

        [Fact]
        public void AlertSitsBottomLeftAndClosesItself()
        {
            AlertForm alert = new AlertForm();
            // Phases of 50, 100 and 50 ms close the alert after about 200 ms, well within the 3 s
            // wait.
            alert.Show("content", "title", AlertForm.ShowWay.BottomLeft, 300, 180, 50, 100, 50, "");
            System.Drawing.Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Bounds must be 300 by 180, with the bottom edge on the working area's bottom.
            Assert.Equal(new System.Drawing.Rectangle(area.Left, area.Bottom - 180, 300, 180), alert.Bounds);
            Assert.True(PumpUntil(() => alert.IsDisposed, 3000));
        }
    }
}
