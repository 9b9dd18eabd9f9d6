/*
 * Tests for MainForm that show the form so that Load runs, then press its buttons, call its
 * private methods and read its private controls, all through reflection. Open creates the form and
 * pumps messages through WaitUntil until the refresh button is enabled again, which marks the end
 * of the server check. Dialog answers the message boxes or file dialogs the form opens, using a
 * timer that keeps ticking inside their modal loops. Each test gets an empty client folder from
 * SetUp, and TearDown disposes the form and deletes the folder. The assembly runs its tests on an
 * STA thread because the clipboard and the dialogs need one.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using NUnit.Framework.Constraints;

[assembly: Apartment(ApartmentState.STA)]

namespace YouxiLauncher.Tests
{
    /// <summary>
    /// Drives MainForm as a user does: shows it so that Load runs, clicks its buttons and reads its
    /// labels. The game server stand-in must be running (stubs/game-server.sh).
    /// </summary>
    public class MainFormTests
    {
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Four directories up from the output folder, where the server files and scripts live.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Here, "../../../../stubs"));
        static readonly string ClientFolder = Path.Combine(Here, "client");
        static readonly string ClientStandIn = Path.Combine(Here, "stub", "youxi.exe");
        /// <summary>
        /// Exact RGB values that the status and hint labels are compared against.
        /// </summary>
        static readonly Color Green = Color.FromArgb(52, 211, 153), Red = Color.FromArgb(248, 113, 113);
        /// <summary>
        /// The whole status label text, compared exactly, including the CRLF between its two lines.
        /// </summary>
        const string Online = "HTTP  200 · 服务端在线\r\nWS    443 端口可达";

        MainForm form;

        [OneTimeSetUp]
        public void StartAsProgramDoes()
        {
            // These calls match the program's start; SetCompatibleTextRenderingDefault must run
            // before any window is created, so they sit in the one-time setup.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        [SetUp]
        public void EmptyClientFolder()
        {
            // The folder is deleted recursively and recreated, so that files from earlier tests
            // cannot be found by Load.
            if (Directory.Exists(ClientFolder)) Directory.Delete(ClientFolder, true);
            Directory.CreateDirectory(ClientFolder);
        }

        [TearDown]
        public void CloseForm()
        {
            if (form != null) form.Dispose();
            form = null;
            Directory.Delete(ClientFolder, true);
        }

        [Test]
        public void ServerStatusIsGreenOnLoadAndOnRecheck()
        {
            Open();
            AssertStatus(Is.EqualTo(Online), Green);
            Recheck();
            AssertStatus(Is.EqualTo(Online), Green);
        }

        [Test]
        public void ServerStatusTurnsRedWhenVersionIsMissingOrServerIsDown()
        {
            string version = Path.Combine(Stubs, "www", "version.json");
            Open();
            try
            {
                // With version.json moved away the server answers 404, while its WS port stays
                // reachable.
                File.Move(version, version + ".away");
                Recheck();
                AssertStatus(Is.EqualTo("HTTP  404 · 服务端异常\r\nWS    443 端口可达"), Red);

                // The bracket in the pattern keeps pkill and pgrep from matching this bash command
                // line itself; the loop returns only once the server process is gone.
                Bash("pkill -f '[g]ame-server.py'; while pgrep -f '[g]ame-server.py' >/dev/null; do sleep 0.1; done");
                Recheck();
                AssertStatus(Does.StartWith("HTTP  连接失败 · ").And.Contains("\r\nWS    443 不可达 · "), Red);
            }
            finally
            {
                // Restoring the file and restarting the server happen even when an assertion
                // fails, so that later tests find the server online.
                if (File.Exists(version + ".away")) File.Move(version + ".away", version);
                Bash("bash '" + Path.Combine(Stubs, "game-server.sh") + "'");
            }
        }

        [Test]
        public void CopyKeyPutsTheKeyOnTheClipboard()
        {
            Open();
            Click("btnCopy");
            Assert.That(Clipboard.GetText(), Is.EqualTo("YOUR_SERVER_KEY"));
            Assert.That(Get<Button>("btnCopy").Text, Is.EqualTo("已复制"));
            Assert.That(Get<Label>("lblHint").ForeColor, Is.EqualTo(Green));
        }

        [Test]
        public void LoadFindsTheClient()
        {
            string exe = Touch("youxi.exe");
            Open();
            AssertClient(exe, true);
        }

        [Test]
        public void LoadPassesOverCrashHandlersAndLaunchersAndTriesFixedNamesFirst()
        {
            Touch("UnityCrashHandler64.exe");
            Touch("MyLauncher.exe");
            Open();
            AssertClient("未选择客户端 exe", false);
            // The first form is disposed here; TearDown disposes only the one opened next.
            form.Dispose();

            EmptyClientFolder();
            string game = Touch("game.exe");
            // Another exe is added until one comes before game.exe in the folder's own order.
            for (int i = 0; Directory.GetFiles(ClientFolder, "*.exe")[0] == game; i++) Touch("other" + i + ".exe");
            Open();
            AssertClient(game, true);
        }

        [Test]
        public void PickFillsThePathFromTheDialog()
        {
            Open();
            Dialog(() => Click("btnPick"), dialog =>
            {
                // Types the path into the dialog's editable combo box and presses its Open button,
                // instead of closing the dialog.
                dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = ClientStandIn;
                dialog.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
            });
            AssertClient(ClientStandIn, true);
        }

        [Test]
        public void MissingChosenFileIsShownButCannotBeLaunched()
        {
            string missing = Path.Combine(ClientFolder, "missing.exe");
            Open();
            Call("SetClient", missing);
            AssertClient(missing, false);
        }

        [Test]
        public void LaunchStartsTheClientInItsOwnFolder()
        {
            string exe = Path.Combine(ClientFolder, "youxi.exe"), log = Path.Combine(ClientFolder, "youxi.log");
            File.Copy(ClientStandIn, exe);
            Open();
            Click("btnLaunch");
            // The client is a separate process, so the log is read only once its line ends with a
            // newline and is fully written.
            WaitUntil(() => File.Exists(log) && File.ReadAllText(log).EndsWith("\n"));
            Assert.That(File.ReadAllText(log), Is.EqualTo("started in " + ClientFolder + Environment.NewLine));
            Assert.That(Get<Label>("lblClient").Text, Does.StartWith("客户端已启动。"));
        }

        [Test]
        public void LaunchWithoutAClientOrWithADeletedOneStartsNothing()
        {
            const string refused = "提示: 请先选择游戏客户端 exe。";
            Open();
            Assert.That(Dialog(() => Call("LaunchClient")), Is.EqualTo(refused));

            string exe = Path.Combine(ClientFolder, "youxi.exe");
            File.Copy(ClientStandIn, exe);
            Call("SetClient", exe);
            // The file exists when chosen but is gone by the click, which must still be refused
            // with the same message.
            File.Delete(exe);
            Assert.That(Dialog(() => Click("btnLaunch")), Is.EqualTo(refused));
            Assert.That(Get<Label>("lblClient").Text, Does.Not.StartWith("客户端已启动"));
        }

        [Test]
        public void OpenWebReportsWhyTheBrowserDidNotOpen()
        {
            Open();
            Assert.That(Dialog(() => Click("btnWeb")), Is.EqualTo("无法打开浏览器: Cannot find the specified file"));
        }

        /// <summary>Shows a new form, so that Load runs, and waits for its first server check.</summary>
        void Open()
        {
            form = new MainForm();
            form.Show();
            // The refresh button is enabled again only after the first check ends, so the status
            // label is final when Open returns.
            WaitUntil(() => Get<Button>("btnRefresh").Enabled);
        }

        void Recheck()
        {
            Click("btnRefresh");
            WaitUntil(() => Get<Button>("btnRefresh").Enabled);
        }

        void AssertStatus(IResolveConstraint text, Color color)
        {
            Assert.That(Get<Label>("lblStatus").Text, text);
            Assert.That(Get<Label>("lblStatus").ForeColor, Is.EqualTo(color));
        }

        void AssertClient(string path, bool launchable)
        {
            Assert.That(Get<TextBox>("txtClientPath").Text, Is.EqualTo(path));
            Assert.That(Get<Button>("btnLaunch").Enabled, Is.EqualTo(launchable));
        }

        /// <summary>
        /// Runs the action and answers the first dialog that it opens, from a timer that ticks in the
        /// dialog's own loop; gives back the dialog's caption and message, or null where none opened.
        /// </summary>
        string Dialog(Action action, Action<Form> answer = null)
        {
            string seen = null;
            // A WinForms timer ticks on the UI thread, so it keeps running inside the modal loop
            // that the action opens.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // Any visible open form other than the main one counts as the dialog.
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
                    if (dialog == null) return;
                    timer.Stop();
                    // The message is read from a non-public field of that name; a dialog type
                    // without it gives an empty message, so the result is, for example, "提示:
                    // 请先选择游戏客户端 exe。" from caption and text joined by ": ".
                    FieldInfo message = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    seen = dialog.Text + ": " + (message == null ? "" : message.GetValue(dialog));
                    if (answer == null) dialog.Close(); else answer(dialog);
                };
                timer.Start();
                // If the action opens no dialog it returns at once, the timer is disposed and seen
                // stays null.
                action();
            }
            return seen;
        }

        static void WaitUntil(Func<bool> done)
        {
            // Fails the test through the assertion after two minutes rather than hanging; DoEvents
            // lets the form's queued work run on this thread.
            DateTime giveUp = DateTime.Now.AddMinutes(2);
            while (!done())
            {
                Assert.That(DateTime.Now, Is.LessThan(giveUp), "the form's work never ended");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        static string Touch(string name)
        {
            string path = Path.Combine(ClientFolder, name);
            // An empty file is enough, because finding the client depends only on the file's name
            // and presence.
            File.WriteAllText(path, "");
            return path;
        }

        static void Bash(string command)
        {
            // The command is wrapped in double quotes, so it may contain single quotes but not
            // double ones.
            using (Process p = Process.Start(new ProcessStartInfo("bash", "-c \"" + command + "\"") { UseShellExecute = false }))
                p.WaitForExit();
        }

        T Get<T>(string field)
        {
            // A misspelt field name makes GetField return null and this line throw; a wrong T
            // fails the cast.
            return (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        void Click(string button)
        {
            Get<Button>(button).PerformClick();
        }

        void Call(string method, params object[] args)
        {
            // Exceptions thrown by the invoked method arrive wrapped in a
            // TargetInvocationException.
            typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
        }
    }
}
