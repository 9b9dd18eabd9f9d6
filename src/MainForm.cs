/*
 * A single window gives four features, and all of them share one client path field. It checks in
 * the background whether the server answers over HTTPS and on TCP port 443. It copies a connection
 * key to the clipboard. It finds a game executable or lets the user pick one, then starts it with
 * the shell. It opens a web page in the browser. The constructor builds every control, and the
 * Load handler first searches for the client and then starts the first server check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace YouxiLauncher
{
    public class MainForm : Form
    {
        /// <summary>
        /// The host name is shared by the HTTPS probe and the TCP probe. The key is shown in lblKey
        /// and is the text placed on the clipboard.
        /// </summary>
        private const string DOMAIN = "game-host.example";
        private const string SERVER_KEY = "YOUR_SERVER_KEY";
        private const string WEB_URL = "https://game-host.example/";

        private Label lblTitle, lblStatus, lblKey, lblHint, lblClient;
        private Button btnRefresh, btnCopy, btnWeb, btnLaunch, btnPick;
        private TextBox txtClientPath;
        /// <summary>
        /// clientPath stays empty until SetClient runs. LaunchClient refuses to start anything
        /// while it is empty or names a missing file.
        /// </summary>
        private string clientPath = "";

        public MainForm()
        {
            Text = "修仙游戏 · 启动器";
            ClientSize = new Size(560, 500);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(11, 16, 32);
            ForeColor = Color.FromArgb(230, 235, 245);
            Font = new Font("Microsoft YaHei UI", 9f);

            lblTitle = MakeLabel("修仙游戏", 24, 20, 480, 40);
            lblTitle.Font = new Font("Microsoft YaHei UI", 18f, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(125, 211, 252);

            Controls.Add(MakeLabel("game-host.example  ·  Netty + Unity", 24, 62, 480, 20, Color.FromArgb(139, 152, 179), false));

            var status = MakeCard(24, 95, 512, 92);
            status.Controls.Add(MakeLabel("服务状态", 16, 12, 200, 20, Color.FromArgb(199, 210, 254), true));
            lblStatus = MakeLabel("检测中…", 16, 40, 480, 44);
            lblStatus.Font = new Font("Consolas", 10f);
            status.Controls.Add(lblStatus);
            btnRefresh = MakeButton("重新检测", 400, 10, 96, 26, false);
            btnRefresh.Click += (s, e) => CheckServer();
            status.Controls.Add(btnRefresh);

            var keyCard = MakeCard(24, 200, 512, 116);
            keyCard.Controls.Add(MakeLabel("客户端连接密钥", 16, 12, 220, 20, Color.FromArgb(199, 210, 254), true));
            lblKey = MakeLabel(SERVER_KEY, 16, 42, 480, 40, Color.FromArgb(125, 211, 252), false);
            lblKey.Font = new Font("Consolas", 9f);
            keyCard.Controls.Add(lblKey);
            lblHint = MakeLabel("点「复制密钥」后粘贴到客户端输入框", 16, 84, 400, 20, Color.FromArgb(100, 116, 139), false);
            keyCard.Controls.Add(lblHint);
            btnCopy = MakeButton("复制密钥", 400, 78, 96, 26, false);
            btnCopy.Click += (s, e) => CopyKey();
            keyCard.Controls.Add(btnCopy);

            var gameCard = MakeCard(24, 329, 512, 106);
            gameCard.Controls.Add(MakeLabel("启动游戏", 16, 12, 200, 20, Color.FromArgb(199, 210, 254), true));
            txtClientPath = new TextBox();
            txtClientPath.Location = new Point(16, 42);
            txtClientPath.Size = new Size(376, 26);
            txtClientPath.ReadOnly = true;
            txtClientPath.BackColor = Color.FromArgb(8, 13, 24);
            txtClientPath.ForeColor = Color.FromArgb(148, 163, 184);
            txtClientPath.BorderStyle = BorderStyle.FixedSingle;
            txtClientPath.Text = "未选择客户端 exe";
            gameCard.Controls.Add(txtClientPath);

            btnPick = MakeButton("选择", 400, 41, 96, 27, false);
            btnPick.Click += (s, e) => PickClient();
            gameCard.Controls.Add(btnPick);

            btnLaunch = MakeButton("启动游戏", 16, 76, 200, 28, true);
            btnLaunch.Enabled = false;
            btnLaunch.Click += (s, e) => LaunchClient();
            gameCard.Controls.Add(btnLaunch);

            btnWeb = MakeButton("打开网页启动台", 228, 76, 150, 28, false);
            btnWeb.Click += (s, e) => OpenWeb();
            gameCard.Controls.Add(btnWeb);

            lblClient = MakeLabel("", 24, 448, 512, 40, Color.FromArgb(100, 116, 139), false);
            lblClient.Font = new Font("Microsoft YaHei UI", 8f);

            Controls.Add(lblTitle);
            Controls.Add(status);
            Controls.Add(keyCard);
            Controls.Add(gameCard);
            Controls.Add(lblClient);

            // Load fires after the window handle exists, which CheckServer needs because its
            // worker thread reports back through BeginInvoke. The client search runs first and
            // blocks the UI thread until it finishes.
            Load += (s, e) => { AutoFindClient(); CheckServer(); };
        }

        /// <summary>
        /// A call with five arguments binds to this overload, not to the optional-parameter one.
        /// The label gets the form's default text colour and no bold font.
        /// </summary>
        private Label MakeLabel(string text, int x, int y, int w, int h)
        {
            return MakeLabel(text, x, y, w, h, Color.FromArgb(230, 235, 245), false);
        }

        private Label MakeLabel(string text, int x, int y, int w, int h, Color c, bool bold = false)
        {
            Label l = new Label();
            l.Text = text;
            l.Location = new Point(x, y);
            l.Size = new Size(w, h);
            l.ForeColor = c;
            // Bold labels get their own 10-point bold font. All other labels inherit the font of
            // the form or panel they sit on.
            if (bold) l.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            return l;
        }

        private Panel MakeCard(int x, int y, int w, int h)
        {
            return new Panel
            {
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = Color.FromArgb(20, 26, 44),
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>
        /// Primary buttons get the filled accent colours and all other buttons the dark scheme.
        /// Only the launch button passes true.
        /// </summary>
        private Button MakeButton(string text, int x, int y, int w, int h, bool primary = false)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.Cursor = Cursors.Hand;
            if (primary)
            {
                b.BackColor = Color.FromArgb(99, 102, 241);
                b.ForeColor = Color.White;
                b.FlatAppearance.BorderColor = Color.FromArgb(129, 140, 248);
            }
            else
            {
                b.BackColor = Color.FromArgb(30, 38, 60);
                b.ForeColor = Color.FromArgb(125, 211, 252);
                b.FlatAppearance.BorderColor = Color.FromArgb(55, 65, 95);
            }
            return b;
        }

        /// <summary>
        /// The button is disabled so a second check cannot overlap a running one. The two probes
        /// run one after the other on a pool thread, so the window stays responsive for up to about
        /// 8 s plus 5 s.
        /// </summary>
        private void CheckServer()
        {
            lblStatus.Text = "检测中…";
            lblStatus.ForeColor = Color.FromArgb(148, 163, 184);
            btnRefresh.Enabled = false;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string http = TestHttp();
                string tcp = TestTcp();
                string msg = "HTTP  " + http + "\r\nWS    " + tcp;
                // Only the HTTP result sets the colour, and the TCP line is shown but ignored. For
                // example, "200 · …" turns the text green, while "404 · …", "204 · …" or "连接失败 ·
                // …" turn it red.
                bool ok = http.StartsWith("200");
                // Controls may only be touched on the UI thread, so the result is posted back
                // asynchronously.
                this.BeginInvoke((MethodInvoker)delegate
                {
                    lblStatus.Text = msg;
                    lblStatus.ForeColor = ok ? Color.FromArgb(52, 211, 153) : Color.FromArgb(248, 113, 113);
                    btnRefresh.Enabled = true;
                });
            });
        }

        private string TestHttp()
        {
            try
            {
                // This replaces the process-wide protocol setting with TLS 1.2 only. It affects
                // every later web request in the process, not just this one.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://" + DOMAIN + "/version.json");
                // Timeout covers getting the response and ReadWriteTimeout covers reading its
                // stream, both 8 s.
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.Method = "GET";
                req.UserAgent = "YouxiLauncher/1.0";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    return ((int)resp.StatusCode).ToString() + " · 服务端在线";
                }
            }
            catch (WebException ex)
            {
                // GetResponse throws for non-success codes such as 404 or 500 and puts the
                // server's response in ex.Response, so the real code can still be reported; the
                // response is disposed to free its connection. DNS
                // failures, timeouts and TLS failures carry no response and fall to the plain
                // message.
                if (ex.Response is HttpWebResponse)
                {
                    using (HttpWebResponse r = (HttpWebResponse)ex.Response)
                    {
                        return ((int)r.StatusCode).ToString() + " · 服务端异常";
                    }
                }
                return "连接失败 · " + ex.Message;
            }
            catch (Exception ex)
            {
                return "连接失败 · " + ex.Message;
            }
        }

        private string TestTcp()
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    // The connect is asynchronous so the wait can be capped at 5 s. Disposing the
                    // TcpClient at the end of the using block closes the socket whether or not the
                    // connect finished.
                    IAsyncResult ar = c.BeginConnect(DOMAIN, 443, null, null);
                    bool ok = ar.AsyncWaitHandle.WaitOne(5000);
                    if (!ok) return "443 超时";
                    // EndConnect throws if the connection was refused or the name could not be
                    // resolved, and the catch below turns that into the "不可达" text.
                    c.EndConnect(ar);
                    return "443 端口可达";
                }
            }
            catch (Exception ex)
            {
                return "443 不可达 · " + ex.Message;
            }
        }

        private void CopyKey()
        {
            try
            {
                // Clipboard access needs the STA thread set on Main. It can throw when another
                // process holds the clipboard, so the user is told to copy the key by hand
                // instead. The button text stays "已复制" after success and is never reset.
                Clipboard.SetText(SERVER_KEY);
                btnCopy.Text = "已复制";
                lblHint.Text = "已复制 ✓ 直接粘贴到客户端输入框";
                lblHint.ForeColor = Color.FromArgb(52, 211, 153);
            }
            catch (Exception ex)
            {
                MessageBox.Show("复制失败：" + ex.Message + "\r\n\r\n请手动选中下面的密钥复制。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OpenWeb()
        {
            // Passing a URL to Process.Start hands it to the shell, which opens the default
            // browser.
            try { Process.Start(WEB_URL); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "无法打开浏览器"); }
        }

        private void AutoFindClient()
        {
            string[] parents =
            {
                AppDomain.CurrentDomain.BaseDirectory,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "youxi"),
                @"D:\youxin\youxi\build",
                @"D:\youxin\youxi\src\Build"
            };
            string[] names =
            {
                "youxi.exe", "xq2d.exe", "wl.exe", "game.exe"
            };
            // Parents are tried in order, and each one is fully handled before the next. Within a
            // folder, the fixed names are tried in order first, then any other top-level exe. So a
            // generic exe in the base directory wins over "youxi.exe" in the client subfolder.
            foreach (string parent in parents)
            {
                if (!Directory.Exists(parent)) continue;
                foreach (string name in names)
                {
                    string p = Path.Combine(parent, name);
                    if (File.Exists(p)) { SetClient(p); return; }
                }
                try
                {
                    string[] exes = Directory.GetFiles(parent, "*.exe", SearchOption.TopDirectoryOnly);
                    foreach (string p in exes)
                    {
                        string fn = Path.GetFileName(p).ToLower();
                        // The lowercase name is matched on substrings, so
                        // "UnityCrashHandler64.exe" and "MyLauncher.exe" are both passed over. The
                        // first remaining exe in GetFiles order is chosen.
                        if (fn.Contains("unitycrashhandler")) continue;
                        if (fn.Contains("launcher")) continue;
                        SetClient(p);
                        return;
                    }
                }
                catch { }
            }
        }

        private void PickClient()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "选择游戏客户端 exe";
                ofd.Filter = "游戏客户端 (*.exe)|*.exe|所有文件 (*.*)|*.*";
                if (ofd.ShowDialog() == DialogResult.OK)
                    SetClient(ofd.FileName);
            }
        }

        private void SetClient(string p)
        {
            clientPath = p;
            txtClientPath.Text = p;
            // The path is stored and shown even when the file is missing. Only the launch button
            // depends on whether the file exists.
            btnLaunch.Enabled = File.Exists(p);
            lblClient.Text = "提示：客户端首次启动若要求输入服务器，请粘贴上面的连接密钥。";
        }

        private void LaunchClient()
        {
            // The path is checked again because the file may have been moved or deleted after it
            // was selected.
            if (string.IsNullOrEmpty(clientPath) || !File.Exists(clientPath))
            {
                MessageBox.Show("请先选择游戏客户端 exe。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(clientPath);
                // The working directory is the exe's own folder, so the client resolves relative
                // data files from there rather than from the launcher's folder.
                psi.WorkingDirectory = Path.GetDirectoryName(clientPath);
                psi.UseShellExecute = true;
                Process.Start(psi);
                lblClient.Text = "客户端已启动。若提示输入服务器，请粘贴连接密钥。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    static class Program
    {
        /// <summary>
        /// OpenFileDialog and the clipboard calls require a single-threaded apartment UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, which is why it comes before the form is
            // constructed.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
