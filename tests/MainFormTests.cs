/*
 * Runs each job of MainForm as an xUnit fact. The constructor runs before every fact: it sets the
 * server list and config root, and resets the shared state folder. Open then creates and shows a
 * form, and the helpers reach its private controls by reflection. They click buttons and pump
 * messages until WaitIdle sees the form idle. The tests then check labels, the files under Cfg,
 * and the output of net use and subst.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BrisaVo.Tests
{
    // Each job of MainForm, through its real controls, against the Samba servers and the stand-ins of
    // stubs/ that the README's test command puts on PATH and starts.
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// When STUBS_STATE is unset, State falls back to a folder in the user profile. Cfg is the
        /// BrisaVo folder under the config root that the constructor sets, so tests read and plant
        /// the form's cfg files there.
        /// </summary>
        private static readonly string State = Environment.GetEnvironmentVariable("STUBS_STATE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".brisavo-stubs");
        private static readonly string Cfg = Path.Combine(State, "config", "BrisaVo");
        private MainForm form;

        public MainFormTests()
        {
            // These must be set before Open, because the form is created afterwards. The UNC paths
            // asserted in Connect_maps_the_permitted_shares_and_saves_the_login use these two
            // addresses.
            Environment.SetEnvironmentVariable("BRISAVO_HOSTS", "127.0.0.1,127.0.0.2");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(State, "config"));
            Directory.CreateDirectory(State);
            // Deletes everything under State except the servers folder, so each fact starts with
            // no saved login, mirrors file or cmdkey folder.
            foreach (string d in Directory.GetDirectories(State))
                if (Path.GetFileName(d) != "servers") Directory.Delete(d, true);
            foreach (string f in Directory.GetFiles(State)) File.Delete(f);
            Directory.CreateDirectory(Cfg);
        }

        public void Dispose()
        {
            // form stays null if a fact fails before calling Open.
            if (form != null) form.Dispose();
        }

        private void Open()
        {
            form = new MainForm();
            form.Show();
            WaitIdle();
        }

        private T Get<T>(string name)
        {
            // Looks up a private instance field of MainForm by name. A wrong name makes GetField
            // return null and this line throw, and a wrong T throws InvalidCastException.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private string Status
        {
            get { return Get<Label>("lblStatus").Text; }
        }

        // pumps the form's messages until its buttons are enabled again and no link check is running
        private void WaitIdle()
        {
            // Keeps looping while btnConnect is disabled or the status still shows the link-check
            // message. DoEvents lets the form run its queued updates, and the test fails with the
            // current status after 60 seconds.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!Get<Button>("btnConnect").Enabled || Status == "Проверяю связь…")
            {
                Assert.True(DateTime.Now < end, "the form stays busy: " + Status);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private void Click(string button)
        {
            Get<Button>(button).PerformClick();
            WaitIdle();
        }

        private void Connect(string user, string pass)
        {
            Get<TextBox>("txtUser").Text = user;
            Get<TextBox>("txtPass").Text = pass;
            Click("btnConnect");
        }

        private static string Run(string exe, string args)
        {
            // Starts the executable found on PATH without the shell, capturing only standard
            // output. The output is read before WaitForExit so a full pipe cannot stall the child.
            ProcessStartInfo info = new ProcessStartInfo(exe, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process p = Process.Start(info))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o;
            }
        }

        [Fact]
        public void Start_fills_the_saved_login_and_checks_the_link()
        {
            // The saved login is written before Open, so the form has to read it during start-up.
            File.WriteAllText(Path.Combine(Cfg, "user.cfg"), "ivanov");
            Open();
            Assert.Equal("Вы авторизованы как: ivanov", Get<Label>("lblWho").Text);
            Assert.Equal("ivanov", Get<TextBox>("txtUser").Text);
            Assert.NotEqual("Проверяю связь…", Status);
        }

        [Fact]
        public void Check_offers_the_vpn_only_while_no_server_answers()
        {
            Open();
            try
            {
                // Stopping the servers makes the check fail. The finally block restarts them even
                // if an assert fails, so later facts still find them.
                Run("fileservers", "stop");
                Click("btnCheck");
                Assert.StartsWith("Нет связи.", Status);
                Assert.True(Get<Button>("btnVpn").Visible);
            }
            finally
            {
                Run("fileservers", "start");
            }
            // After the restart, the same check reports the link and hides the VPN button again.
            Click("btnCheck");
            Assert.StartsWith("Связь с сервером есть.", Status);
            Assert.False(Get<Button>("btnVpn").Visible);
        }

        [Fact]
        public void Connect_maps_the_permitted_shares_and_saves_the_login()
        {
            Open();
            Connect("ivanov", "Ivanov-2026");
            Assert.StartsWith("Готово! Подключено дисков: 2.", Status);
            string result = Get<Label>("lblResult").Text;
            Assert.Contains("G:  подключён", result);
            Assert.Contains("F:  нет доступа — пропущен", result);
            Assert.Contains("M:  подключён", result);
            Assert.Equal("ivanov", File.ReadAllText(Path.Combine(Cfg, "user.cfg")));
            Assert.Equal("Вы авторизованы как: ivanov", Get<Label>("lblWho").Text);
            // The expected mappings are G on the first host and M on the second. F is absent
            // because the result reported it as skipped for lack of access.
            string used = Run("net", "use");
            Assert.Matches(@"G:\s+\\\\127\.0\.0\.1\\G", used);
            Assert.Matches(@"M:\s+\\\\127\.0\.0\.2\\M", used);
            Assert.DoesNotContain("F:", used);
        }

        [Fact]
        public void Connect_refuses_missing_or_malformed_input_and_a_wrong_password()
        {
            Open();
            // The three attempts run in order: empty password, login with a space, then wrong
            // password. After all three, none may leave a mapping, credentials folder or saved
            // login.
            Connect("ivanov", "");
            Assert.Equal("Введите логин и пароль.", Status);
            Connect("iv anov", "Ivanov-2026");
            Assert.Equal("Логин и пароль не должны содержать кавычки, а логин — пробелы.", Status);
            Connect("ivanov", "wrong");
            Assert.Equal("Неверный логин или пароль.", Status);
            Assert.DoesNotContain("127.0.0.", Run("net", "use"));
            Assert.False(Directory.Exists(Path.Combine(State, "cmdkey")));
            Assert.False(File.Exists(Path.Combine(Cfg, "user.cfg")));
        }

        [Fact]
        public void Refresh_needs_a_login_then_remaps_with_the_stored_credentials()
        {
            Open();
            Assert.Equal("Вход не выполнен", Get<Label>("lblWho").Text);
            Click("btnRefresh");
            Assert.StartsWith("Сначала выполните вход", Status);
            Connect("ivanov", "Ivanov-2026");
            Click("btnRefresh");
            Assert.Equal("Обновлено! Сейчас доступно дисков: 2.", Status);
        }

        [Fact]
        public void Disconnect_removes_the_live_mirrors_and_every_server_drive()
        {
            Open();
            Connect("ivanov", "Ivanov-2026");
            // Y is made a live subst drive, while X is only listed in mirrors.cfg. Disconnect must
            // remove Y and the server drives, leave subst with nothing to print, and delete
            // mirrors.cfg.
            Run("subst", "Y: \"G:\\dir\"");
            File.WriteAllText(Path.Combine(Cfg, "mirrors.cfg"), "Y\tG:\\dir\r\nX\tG:\\gone\r\n");
            Click("btnDisconnect");
            Assert.Equal("Диски отключены.", Status);
            Assert.Equal("", Get<Label>("lblResult").Text);
            Assert.DoesNotContain("127.0.0.", Run("net", "use"));
            Assert.Equal("", Run("subst", ""));
            Assert.False(File.Exists(Path.Combine(Cfg, "mirrors.cfg")));
        }

        [Fact]
        public void Diagnostics_writes_the_report_and_names_its_file()
        {
            File.WriteAllText(Path.Combine(Cfg, "user.cfg"), "ivanov");
            Open();
            Click("btnDiag");
            // The report is expected in the Cfg folder, and the status must end with this full
            // path.
            string file = Path.Combine(Cfg, "диагностика.txt");
            string report = File.ReadAllText(file);
            Assert.Contains("=== Диагностика «Рабочие диски» v2.5 ===", report);
            Assert.Contains("Пользователь (логин): ivanov", report);
            Assert.Contains("доступен: да", report);
            Assert.Contains("STATUS Связь с сервером есть.", report);
            Assert.EndsWith("Файл: " + file, Status);
        }

        [Fact]
        public void Show_password_unmasks_and_masks_it_again()
        {
            Open();
            CheckBox show = Get<CheckBox>("chkShowPass");
            // Setting Checked raises CheckedChanged synchronously, so the masking can be asserted
            // at once without WaitIdle.
            show.Checked = true;
            Assert.False(Get<TextBox>("txtPass").UseSystemPasswordChar);
            show.Checked = false;
            Assert.True(Get<TextBox>("txtPass").UseSystemPasswordChar);
        }
    }
}
