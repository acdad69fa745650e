/*
 * Hidden background window that, on load, checks a remote updater manifest on a worker thread and
 * offers to start the updater. It also polls a notification URL and shows alerts. Settings come
 * from conf.config in a CTIbackup folder under Program Files, read through GetConfigValue. The
 * load handler stores the project name and notification URL in fields. The timer then fetches JSON
 * from that URL, first after one second and then every six hours, showing an AlertForm when the
 * message type matches the project name.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using AlertLib;

namespace frmHCT
{
    public class FormHide : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Timer timer1;

        public FormHide()
        {
            InitializeComponent();
        }

        private delegate void MessageBoxHandler();

        AlertForm af;

        /// <summary>
        /// Loads the XML file under Program Files\CTIbackup and returns the value attribute of the
        /// add element whose key equals appKey. Returns an empty string when no such element is
        /// found or the XML is malformed.
        /// </summary>
        internal static string GetConfigValue(string path, string appKey)
        {
            // 获取环境变量
            string SerPath = Environment.GetEnvironmentVariable("ProgramFiles");
            // Because the pointer size is checked, only a 64-bit process adds (x86); a 32-bit
            // process on a 64-bit system already gets the x86 folder from ProgramFiles.
            if (System.IntPtr.Size == 8) {//64bit OS
                SerPath = SerPath + " (x86)";
            }
            path = SerPath + "\\CTIbackup\\" + path;
            XmlDocument doc = new XmlDocument();
            // A null resolver keeps the document from fetching external entities or DTDs.
            doc.XmlResolver = null;
            XmlElement el = null;
            try
            {
                doc.Load(path);
                // The second query starts with //, so it searches the whole document, not only
                // inside appSettings.
                el = (XmlElement)doc.SelectSingleNode("//appSettings").SelectSingleNode("//add[@key=\"" + appKey + "\"]");
            }
            catch (XmlException ex) {
                // A malformed file shows a message box and then falls through to the empty result.
                MeBox(ex.Message);
            }
            if (el != null)
                return el.GetAttribute("value");
            return "";
        }

        private static void MeBox(string txt)
        {
            // DefaultDesktopOnly shows the box on the active desktop even though this form is
            // hidden and owns no window.
            MessageBox.Show(txt, "提示信息",
            MessageBoxButtons.OK, MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
        }

        /// <summary>
        /// Downloads Dir + AutoUpdater/AutoUpdater.xml and returns the Version attribute of the
        /// first UpdateVersion element, so Dir must end with a slash. Returns empty on a web
        /// failure or when no such element exists.
        /// </summary>
        private static string GetTheLastUpdateVersion(string Dir)
        {
            String strResult = "";
            //拼接升级地址的字符串信息。
            String url = Dir + @"AutoUpdater/AutoUpdater.xml";
            //读取XML中的数据。
            try
            {
                WebClient webClient = new WebClient();
                Stream stream = webClient.OpenRead(url);
                XmlTextReader xread = new XmlTextReader(stream);
                xread.DtdProcessing = DtdProcessing.Ignore;
                xread.XmlResolver = null;
                while (xread.Read())
                {
                    // The first match is the element's start tag, and break stops the scan there.
                    if (xread.Name == "UpdateVersion")
                    {
                        strResult = xread.GetAttribute("Version");
                        break;
                    }
                }
                xread.Close();
                stream.Close();
            }
            catch (WebException)
            {
                strResult = "";
            }
            return strResult;
        }

        /// <summary>
        /// This runs on a worker thread started from Load. Any string difference in version, older
        /// or newer, triggers the prompt. A failed updater start is shown; every other exception
        /// is swallowed.
        /// </summary>
        private void update()
        {
            try
            {
                //升级形式 xml文件版本进行对比进行提升
                AboutBox1 aboutBox = new AboutBox1();
                string strLocalVersion = aboutBox.AssemblyVersion;
                String Dir = GetConfigValue(@"conf.config", "Url");
                string strTheLastUpdateVersion = GetTheLastUpdateVersion(Dir);
                // An unreachable manifest, or one without a version, ends the check silently.
                if (strTheLastUpdateVersion == "")
                {
                    return;
                }
                string strApp = Application.ExecutablePath;
                // Keeps the folder of the running executable, trailing backslash included, so
                // AutoUpdater.exe is looked up beside it.
                strApp = strApp.Substring(0, strApp.LastIndexOf("\\") + 1);
                if (strTheLastUpdateVersion != strLocalVersion)
                {
                    if (MessageBox.Show("发现新版本，您是否要更新？", "系统提示",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                    {
                        try
                        {
                            Process.Start(strApp + "AutoUpdater.exe");
                        }
                        catch (SystemException ex)
                        {
                            // The user is told, and the program keeps running.
                            MeBox(ex.Message);
                            return;
                        }
                        // Once the updater has started, the form is closed on its own thread.
                        this.Invoke(new MessageBoxHandler(this.Close));
                    }
                }
            }
            catch (Exception)
            { }
        }

        private void FormHide_Load(object sender, EventArgs e)
        {
            // The update check runs on its own thread, so the network call and the prompt do not
            // block loading, which continues while it runs.
            ThreadStart threadStart = new ThreadStart(update);
            Thread thread = new Thread(threadStart);
            try {
                thread.Start();
            }
            catch
            {
                thread.Abort();
            }
            // HncaNotifyOnline reads these fields on every tick.
            HNCAprojectname = GetConfigValue("conf.config", "HNCAprojectname");
            string isStart = GetConfigValue("conf.config", "IsStartGetHNCAnotify");
            notifyurl = GetConfigValue("conf.config", "HNCAnotifyUrl");
            // Polling starts only when the flag is exactly Checked and a URL is set; the first
            // tick comes after one second.
            if (isStart == "Checked" && notifyurl.Length > 0)
            {
                timer1.Enabled = true;
                timer1.Interval = 1000;
            }
        }

        private void FormHide_Shown(object sender, EventArgs e)
        {
            // Hides the window after its first display, leaving it running with the timer.
            Visible = false;
        }

        private String HNCAprojectname = "";
        private String notifyurl = "";
        private String notifyNewurl = "";
        /// <summary>
        /// timer1_Tick uses this delay, in milliseconds, for every tick after the first.
        /// </summary>
        private int notifyInterval = 21600000;//默认间隔是6个小时

        //获取CA的通知信息。
        private void HncaNotifyOnline()
        {
            try
            {
                if (notifyurl.Length > 0)
                {
                    string jsonInfo;
                    // Closing the reader closes the response stream and frees the connection.
                    using (StreamReader reader = new StreamReader(WebRequest.Create(notifyurl).GetResponse().GetResponseStream()))
                        jsonInfo = reader.ReadToEnd();
                    if (jsonInfo.Length > 0)
                    {
                        JObject obj = JObject.Parse(jsonInfo);
                        string strType = obj["type"]?.ToString();
                        string strTitle = obj["title"]?.ToString();
                        string strDescription = obj["description"]?.ToString();
                        string strLink = obj["link"]?.ToString();
                        string strId = obj["id"]?.ToString();
                        // A missing key reads as null. An alert appears only when the title and
                        // description are non-empty and the type equals the configured project
                        // name. The previous alert is disposed first, so only one is shown.
                        if (!string.IsNullOrEmpty(strDescription) && !string.IsNullOrEmpty(strTitle) && strType == HNCAprojectname)
                        {
                            if (af != null)
                                af.Dispose();
                            af = new AlertForm();
                            af.Show(strDescription, strTitle, AlertForm.ShowWay.BottomLeft,
                                300, 180, 200, 30000, 500, strLink);
                        }
                        // A link is kept even when no alert is shown, for example when the type
                        // does not match.
                        if (!string.IsNullOrEmpty(strLink))
                            notifyNewurl = strLink;
                    }
                }
            }
            catch (Exception ex) when (ex is WebException || ex is Newtonsoft.Json.JsonException)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
        }
        private void timer1_Tick(object sender, EventArgs e)
        {
            HncaNotifyOnline();
            // After the first tick at 1000 ms, each later tick comes 21600000 ms after the
            // previous one.
            timer1.Interval = notifyInterval;//改变定时器发送数据的频率，实现心跳！！
        }

        /// <summary>
        /// Disposing the container also disposes timer1, which it owns, so the timer stops with the
        /// form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only wires the tick and form events; the timer's interval and enabled state are set in
        /// the load handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // FormHide
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(231, 138);
            this.Name = "FormHide";
            this.Text = "FormHide";
            this.Load += new System.EventHandler(this.FormHide_Load);
            this.Shown += new System.EventHandler(this.FormHide_Shown);
            this.ResumeLayout(false);
        }
    }
}
