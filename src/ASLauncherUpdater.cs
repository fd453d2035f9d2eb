/*
 * Shows a small borderless window that animates a loading image while a background thread fetches
 * a JSON index, downloads the launcher it names, replaces the existing launcher file and starts
 * it. MainForm_Load starts UpdateThread, which reports progress through lblMsg and ends the whole
 * process with Environment.Exit on success. If any step throws, the thread shows an error and the
 * window stays open until the button or closing the form exits the process. Program.Main sets
 * DebugMode from the first argument, and UpdateThread reads it to decide whether to pass "-debug"
 * to the launcher.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace ASLauncherUpdater
{
    /// <summary>
    /// Target type for the downloaded JSON; LauncherPath is used directly as the download URL.
    /// </summary>
    public class VersionIndex
    {
        public string LauncherPath { get; set; }
        public VersionIndex() { }
    }

    public class MainForm : Form
    {
        internal static bool Launched = false;
        internal static Thread TrdUpdate = null;
        /// <summary>
        /// Frame counter for the loading animation; it wraps to 0, so with four bitmaps it runs
        /// 0,1,2,3,0.
        /// </summary>
        internal static byte Index = 0;

        private PictureBox picLoad;
        private System.Windows.Forms.Timer ControlUpdater;
        private Label lblMsg;
        private Button btnProc;
        private IContainer components = null;

        [DllImport("kernel32.dll", SetLastError = false)]
        internal static extern bool AllocConsole();
        public MainForm() => InitializeComponent();

        private void ControlUpdater_Tick(object sender, EventArgs e)
        {
            // Shows the current frame first, then advances, so frame 0 is the first one displayed.
            picLoad.Image = Global.Bitmaps[Index];
            Index++;
            if (Index > Global.Bitmaps.Length - 1) Index = 0;
        }

        private void MainForm_Load(object sender, EventArgs e) => (TrdUpdate = new(UpdateThread)).Start();

        internal void UpdateThread()
        {
            try
            {
                // These settings are process-wide and must be in place before the first request: a
                // certificate is accepted only when no SslPolicyErrors are reported, and TLS 1.2
                // is used.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                lblMsg.SetText("正在获取启动器更新地址");
                string Data = GetData(Global.VersionsAddress);
                VersionIndex Ver = JsonConvert.DeserializeObject<VersionIndex>(Data);
                lblMsg.SetText("正在下载启动器更新");
                // Download reports failure by returning false rather than throwing, so this throw
                // routes that case into the same catch as every other failure.
                if (!Download(Ver.LauncherPath, Global.BaseDir + "\\ASLauncher.download")) throw new WebException();
                // DeleteFile asks the user first; the move below runs only if the download file is
                // present.
                DeleteFile(Global.LauncherExe);
                FileInfo fileInfo = new(Global.BaseDir + "\\ASLauncher.download");
                if (fileInfo.Exists) fileInfo.MoveTo(Global.LauncherExe);
                if (Program.DebugMode) System.Diagnostics.Process.Start(Global.LauncherExe, "-debug");
                else System.Diagnostics.Process.Start(Global.LauncherExe);
                Environment.Exit(0);
            }
            catch
            {
                lblMsg.SetText("启动器更新失败");
                MessageBox.Show("启动器更新失败", "Fennolor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns true only when the file existed, the user chose Yes and the deletion succeeded;
        /// any exception yields false.
        /// </summary>
        internal static bool DeleteFile(string path)
        {
            try
            {
                FileInfo fileInfo = new(path);
                if (fileInfo.Exists)
                    if (MessageBox.Show($"将要移除文件 {path}", "Fennolor", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    {
                        fileInfo.Delete();
                        return true;
                    }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reads the whole response as UTF-8 text; errors are not caught here and reach the
        /// caller's catch.
        /// </summary>
        internal static string GetData(string url)
        {
            using WebClient webClient = new();
            using Stream stream = webClient.OpenRead(url);
            StreamReader reader = new(stream, System.Text.Encoding.UTF8);
            string Str = reader.ReadToEnd();
            stream.Close();
            return Str;
        }

        internal static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) => errors == SslPolicyErrors.None;

        /// <summary>
        /// Copies the response into savePath in 1024-byte chunks, with FileMode.Create replacing
        /// any existing file; any exception returns false.
        /// </summary>
        internal static bool Download(string url, string savePath)
        {
            try
            {
                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);
                using HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse();
                using Stream responseStream = response.GetResponseStream();
                using FileStream fileStream = new(savePath, FileMode.Create);
                byte[] Bytes = new byte[1024];
                int Size = responseStream.Read(Bytes, 0, Bytes.Length);
                // Read returns 0 only at the end of the stream, which ends the loop.
                while (Size > 0)
                {
                    fileStream.Write(Bytes, 0, Size);
                    fileStream.Flush();
                    Size = responseStream.Read(Bytes, 0, Bytes.Length);
                }
                fileStream.Close();
                responseStream.Close();
                response.Close();
                httpRequest.Abort();
                return true;
            }
            catch { return false; }
        }

        internal static void Terminate(Thread thread)
        {
            if (thread != null && thread.IsAlive) thread.Abort();
        }

        /// <summary>
        /// Exits the process at once, which also stops the update thread.
        /// </summary>
        private void btnProc_Click(object sender, EventArgs e)
        {
            btnProc.Enabled = false;
            btnProc.Text = "正在终止";
            Environment.Exit(0);
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e) { Environment.Exit(0); }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The timer is enabled here with its default interval, so the animation starts as soon as
        /// the form runs.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new(typeof(MainForm));
            picLoad = new PictureBox();
            ControlUpdater = new System.Windows.Forms.Timer(components);
            lblMsg = new Label();
            btnProc = new Button();
            ((ISupportInitialize)picLoad).BeginInit();
            SuspendLayout();
            picLoad.Location = new Point(123, 9);
            picLoad.Name = "picLoad";
            picLoad.Size = new Size(22, 22);
            picLoad.TabIndex = 0;
            picLoad.TabStop = false;
            ControlUpdater.Enabled = true;
            ControlUpdater.Tick += ControlUpdater_Tick;
            lblMsg.FlatStyle = FlatStyle.Flat;
            lblMsg.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 134);
            lblMsg.Location = new Point(12, 39);
            lblMsg.Name = "lblMsg";
            lblMsg.Size = new Size(247, 22);
            lblMsg.TabIndex = 1;
            lblMsg.Text = "正在连接至更新服务器";
            lblMsg.TextAlign = ContentAlignment.MiddleCenter;
            btnProc.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 134);
            btnProc.Location = new Point(96, 64);
            btnProc.Name = "btnProc";
            btnProc.Size = new Size(72, 23);
            btnProc.TabIndex = 2;
            btnProc.Text = "终止操作";
            btnProc.UseVisualStyleBackColor = true;
            btnProc.Click += btnProc_Click;
            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(271, 94);
            Controls.Add(btnProc);
            Controls.Add(lblMsg);
            Controls.Add(picLoad);
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "AfterStoryLauncher";
            FormClosing += MainForm_FormClosing;
            Load += MainForm_Load;
            ((ISupportInitialize)picLoad).EndInit();
            ResumeLayout(false);
        }
    }

    internal static class Program
    {
        internal static bool DebugMode = false;

        /// <summary>
        /// DebugMode is set only when the first argument is exactly "TRUE" (case-sensitive); any
        /// other value or no argument leaves it false.
        /// </summary>
        private static void Main(string[] args)
        {
            if (args.Length != 0)
                if (args[0] == "TRUE") DebugMode = true;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
