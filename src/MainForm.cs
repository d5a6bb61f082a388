/*
 * Checks whether the file servers can be reached, tests a login against them, stores it with
 * cmdkey and maps each single-letter share they advertise as a persistent drive letter. A second
 * feature uses subst to give a chosen folder on a mapped drive a short drive-letter path. Button
 * handlers pass each job to RunBg, which runs it on a background thread while SetBusy disables the
 * inputs; the job reports through UiStatus and lblResult, and Ui moves those updates onto the UI
 * thread. All server work is done by launching net, cmdkey, reg and subst and parsing their text
 * output. State lives in a per-user folder under application data: the last login, a log, the
 * mirror records and a diagnostics dump.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BrisaVo
{
    public class MainForm : Form
    {
        /// <summary>
        /// Only the diagnostics header reads this constant; the window title carries its own
        /// version text.
        /// </summary>
        private const string VERSION = "2.5";

        /// <summary>
        /// Read once when the type loads, as a comma-separated list with a built-in fallback pair.
        /// Entries are not trimmed, so a space after a comma stays in the host string. The code
        /// indexes Hosts[0] and Hosts[1] directly, so the list needs at least two entries. Hosts[0]
        /// is the one used for the login check.
        /// </summary>
        private static readonly string[] Hosts = (Environment.GetEnvironmentVariable("BRISAVO_HOSTS") ?? "192.168.1.50,192.168.1.51").Split(',');

        /// <summary>
        /// lblWho shows the saved login, lblStatus holds the one-line coloured state set by
        /// UiStatus, and lblResult holds the multi-line per-drive report that MapAll rebuilds as it
        /// goes.
        /// </summary>
        private Label lblWho;
        private Label lblStatus;
        private Label lblResult;
        private Label lblUser;
        private Label lblPass;
        private TextBox txtUser;
        private TextBox txtPass;
        private CheckBox chkShowPass;
        private Button btnConnect;
        private Button btnRefresh;
        private Button btnDisconnect;
        private Button btnCheck;
        private Button btnHelp;
        private Button btnDiag;
        private Button btnVpn;
        private Button btnMirror;

        public MainForm()
        {
            Text = "Рабочие диски v2.5 — Северный Офис";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(470, 448);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(246, 248, 250);

            Label title = new Label();
            title.Text = "Подключение рабочих дисков";
            title.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(31, 58, 95);
            title.SetBounds(16, 12, 438, 26);
            Controls.Add(title);

            lblWho = new Label();
            lblWho.SetBounds(16, 42, 438, 18);
            lblWho.ForeColor = Color.FromArgb(90, 90, 90);
            lblWho.Text = "Вход не выполнен";
            Controls.Add(lblWho);

            lblStatus = new Label();
            lblStatus.SetBounds(16, 64, 438, 40);
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblStatus.BackColor = Color.FromArgb(238, 241, 244);
            lblStatus.Padding = new Padding(8, 0, 8, 0);
            lblStatus.Text = "Проверяю связь…";
            Controls.Add(lblStatus);

            lblUser = new Label();
            lblUser.Text = "Логин";
            lblUser.SetBounds(16, 110, 200, 18);
            Controls.Add(lblUser);

            txtUser = new TextBox();
            txtUser.SetBounds(16, 129, 438, 24);
            Controls.Add(txtUser);

            lblPass = new Label();
            lblPass.Text = "Пароль";
            lblPass.SetBounds(16, 158, 200, 18);
            Controls.Add(lblPass);

            txtPass = new TextBox();
            txtPass.SetBounds(16, 177, 438, 24);
            txtPass.UseSystemPasswordChar = true;
            Controls.Add(txtPass);

            chkShowPass = new CheckBox();
            chkShowPass.Text = "Показать пароль";
            chkShowPass.SetBounds(16, 205, 200, 20);
            // Checking the box turns off masking and unchecking turns it back on, because the flag
            // is always the inverse of Checked.
            chkShowPass.CheckedChanged += delegate
            {
                txtPass.UseSystemPasswordChar = !chkShowPass.Checked;
            };
            Controls.Add(chkShowPass);

            btnConnect = MakeButton("Подключить диски", 16, 232, 155, 30, true);
            btnConnect.Click += OnConnect;
            Controls.Add(btnConnect);

            btnRefresh = MakeButton("Обновить доступы", 179, 232, 155, 30, false);
            btnRefresh.Click += OnRefresh;
            Controls.Add(btnRefresh);

            btnDisconnect = MakeButton("Отключить диски", 16, 268, 155, 30, false);
            btnDisconnect.Click += OnDisconnect;
            Controls.Add(btnDisconnect);

            btnCheck = MakeButton("Проверить связь", 179, 268, 155, 30, false);
            btnCheck.Click += OnCheck;
            Controls.Add(btnCheck);

            lblResult = new Label();
            lblResult.SetBounds(16, 304, 438, 46);
            lblResult.TextAlign = ContentAlignment.TopLeft;
            Controls.Add(lblResult);

            btnHelp = MakeButton("❓ Справка", 16, 358, 105, 30, false);
            btnHelp.Click += OnHelp;
            Controls.Add(btnHelp);

            btnDiag = MakeButton("🛟 Диагностика", 127, 358, 130, 30, false);
            btnDiag.Click += OnDiag;
            Controls.Add(btnDiag);

            // Starts hidden; only ReportNoConnection shows it, through ShowVpn(true), and every
            // path that finds the server reachable hides it again.
            btnVpn = MakeButton("⬇ Установить VPN", 263, 358, 191, 30, false);
            btnVpn.Visible = false;
            btnVpn.Click += OnVpn;
            Controls.Add(btnVpn);

            btnMirror = MakeButton("🔗 Создать зеркало (короткий путь к папке)", 16, 396, 438, 30, false);
            btnMirror.Click += OnMirror;
            Controls.Add(btnMirror);

            // Pressing Enter in either text box starts the same connect job as clicking the
            // button.
            AcceptButton = btnConnect;

            // Runs on Shown rather than in the constructor, so the window handle exists before the
            // background check calls Invoke through Ui.
            Shown += delegate
            {
                // A remembered login is pre-filled but the password is not; the user must still
                // type it to connect.
                string u = LoadUser();
                if (!String.IsNullOrEmpty(u))
                {
                    txtUser.Text = u;
                }
                UpdateWho();
                RunBg(CheckWork);
            };
        }

        // ─── helpers ───────────────────────────────────────────

        private static string HostIp(string letter)
        {
            // Any value other than exactly "G" maps to the second host, including a lowercase "g".
            return letter == "G" ? Hosts[0] : Hosts[1];
        }

        /// <summary>
        /// Only the primary button gets the flat blue style; every other button keeps the system
        /// look.
        /// </summary>
        private static Button MakeButton(string text, int x, int y, int w, int h, bool primary)
        {
            Button b = new Button();
            b.Text = text;
            b.SetBounds(x, y, w, h);
            if (primary)
            {
                b.BackColor = Color.FromArgb(31, 111, 235);
                b.ForeColor = Color.White;
                b.FlatStyle = FlatStyle.Flat;
            }
            return b;
        }

        /// <summary>
        /// Creates the folder on every call (a no-op when it already exists), so each reader and
        /// writer can assume the directory is there.
        /// </summary>
        private static string CfgDir()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrisaVo");
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static void SaveUser(string u)
        {
            // A failed write is swallowed; the only effect is that the login is not pre-filled or
            // shown next time.
            try { File.WriteAllText(Path.Combine(CfgDir(), "user.cfg"), u); } catch { }
        }

        private static string LoadUser()
        {
            try
            {
                string f = Path.Combine(CfgDir(), "user.cfg");
                // Trim strips any trailing newline. A missing file or a read error yields "",
                // which every caller treats as not signed in.
                return File.Exists(f) ? File.ReadAllText(f).Trim() : "";
            }
            catch { return ""; }
        }

        private static void Log(string m)
        {
            try
            {
                // Each entry is one line, a timestamp, two spaces and the message; callers flatten
                // command output so that one event stays on one line.
                File.AppendAllText(Path.Combine(CfgDir(), "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m + "\r\n");
            }
            catch { }
        }

        private static string RecentLog(int n)
        {
            try
            {
                string[] all = File.ReadAllLines(Path.Combine(CfgDir(), "log.txt"));
                int start = Math.Max(0, all.Length - n);
                return String.Join("\r\n", all, start, all.Length - start);
            }
            catch { return "(журнал пуст)"; }
        }

        /// <summary>
        /// Reads the saved file rather than the text box, so the label reflects the last successful
        /// connect, not whatever is currently typed.
        /// </summary>
        private void UpdateWho()
        {
            string u = LoadUser();
            lblWho.Text = String.IsNullOrEmpty(u) ? "Вход не выполнен" : ("Вы авторизованы как: " + u);
        }

        /// <summary>
        /// SetBusy(true) runs on the calling UI thread before the worker starts. The finally block
        /// re-enables the controls through Ui even after an exception, so a failed job never leaves
        /// the form locked. Background threads do not keep the process alive after the form closes.
        /// </summary>
        private void RunBg(ThreadStart work)
        {
            SetBusy(true);
            Thread t = new Thread(delegate ()
            {
                try { work(); }
                catch (Exception ex)
                {
                    Log("EXCEPTION " + ex.ToString());
                    // An unexpected exception is written in full to the log but shown only by its
                    // message, pointing the user to diagnostics.
                    UiStatus("Ошибка: " + ex.Message + " (нажмите «Диагностика» и отправьте администратору)", Kind.Bad);
                }
                finally
                {
                    Ui(delegate { SetBusy(false); });
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Help, diagnostics and the VPN button are not in this list, so they stay clickable while
        /// a job runs.
        /// </summary>
        private void SetBusy(bool busy)
        {
            btnConnect.Enabled = !busy;
            btnRefresh.Enabled = !busy;
            btnDisconnect.Enabled = !busy;
            btnCheck.Enabled = !busy;
            btnMirror.Enabled = !busy;
            txtUser.Enabled = !busy;
            txtPass.Enabled = !busy;
            chkShowPass.Enabled = !busy;
            UseWaitCursor = busy;
        }

        /// <summary>
        /// Invoke blocks the worker until the delegate has finished on the UI thread. That is why
        /// ConnectWork can read text-box values straight after calling Ui.
        /// </summary>
        private void Ui(MethodInvoker a)
        {
            if (InvokeRequired) Invoke(a);
            else a();
        }

        private void ShowVpn(bool b)
        {
            Ui(delegate { btnVpn.Visible = b; });
        }

        /// <summary>
        /// Chooses only the background colour of lblStatus: green for Ok, red for Bad, grey for
        /// Neutral.
        /// </summary>
        private enum Kind { Ok, Bad, Neutral }

        private void UiStatus(string text, Kind k)
        {
            // Every status shown is also logged, so the log holds the sequence of messages the
            // user saw, and diagnostics includes its tail.
            Log("STATUS " + text);
            Ui(delegate
            {
                lblStatus.Text = text;
                if (k == Kind.Ok) lblStatus.BackColor = Color.FromArgb(227, 246, 232);
                else if (k == Kind.Bad) lblStatus.BackColor = Color.FromArgb(253, 236, 234);
                else lblStatus.BackColor = Color.FromArgb(238, 241, 244);
            });
        }

        // ─── network detection ───────────────────────────────

        private static List<string> LocalIPs()
        {
            // Collects IPv4 addresses of interfaces that are Up, skipping loopback. The try wraps
            // the whole loop, so an exception part-way returns whatever was gathered before it.
            List<string> list = new List<string>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            string ip = a.Address.ToString();
                            if (!ip.StartsWith("127.")) list.Add(ip);
                        }
                    }
                }
            }
            catch { }
            return list;
        }

        private static bool HasTunnel()
        {
            // True when any local address carries the VPN tunnel's subnet prefix.
            return LocalIPs().Exists(x => x.StartsWith("10.8.0."));
        }

        private static bool HasOfficeLocal()
        {
            // True when any local address carries the office subnet prefix. A home network using
            // the same prefix also matches, which ReportNoConnection relies on.
            return LocalIPs().Exists(x => x.StartsWith("192.168.1."));
        }

        /// <summary>
        /// Probes TCP port 445 (SMB) with a 3-second wait. A timeout returns false, and EndConnect
        /// throws on a refused connection, which the catch also turns into false.
        /// </summary>
        private static bool TcpOk(string ip)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult r = c.BeginConnect(ip, 445, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(3000, false)) return false;
                    c.EndConnect(r);
                    return true;
                }
            }
            catch { return false; }
        }

        private static bool ServerReachable()
        {
            // Short-circuits: the second host is probed only when the first fails, so the worst
            // case is about 6 seconds, spent off the UI thread.
            return TcpOk(Hosts[0]) || TcpOk(Hosts[1]);
        }

        // ─── process helpers ─────────────────────────────────

        private static int RunHidden(string exe, string args)
        {
            // Used where output is not needed. Stdin is redirected and closed at once, so a tool
            // that prompts for input reads end-of-input instead of waiting. After 20 seconds the
            // process is killed and -1 is returned.
            ProcessStartInfo info = new ProcessStartInfo(exe, args);
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.RedirectStandardInput = true;
            using (Process p = Process.Start(info))
            {
                try { p.StandardInput.Close(); } catch { }
                if (!p.WaitForExit(20000))
                {
                    try { p.Kill(); } catch { }
                    return -1;
                }
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Code is the process exit code, or -1 when RunCapture killed the process on timeout;
        /// Output is stdout followed by stderr.
        /// </summary>
        private class RunResult
        {
            public int Code;
            public string Output;
        }

        /// <summary>
        /// Same start-up as RunHidden, with stdout and stderr captured. ReadToEnd blocks until each
        /// stream closes, so the 20-second wait applies only after output has ended.
        /// </summary>
        private static RunResult RunCapture(string exe, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(exe, args);
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;
            RunResult r = new RunResult();
            using (Process p = Process.Start(info))
            {
                try { p.StandardInput.Close(); } catch { }
                string o = p.StandardOutput.ReadToEnd();
                string e = p.StandardError.ReadToEnd();
                if (!p.WaitForExit(20000))
                {
                    try { p.Kill(); } catch { }
                    r.Code = -1;
                    r.Output = o + e;
                    return r;
                }
                r.Code = p.ExitCode;
                r.Output = o + e;
            }
            return r;
        }

        // 0 = ok, 1 = wrong credentials, 2 = transport problem (VPN/network)
        private static int AuthCheck(string user, string pass)
        {
            // Tests the credentials by connecting to the IPC$ share of the first host. The next
            // line always deletes that connection, whatever the result, so the probe leaves no
            // session behind.
            RunResult r = RunCapture("net", "use \\\\" + Hosts[0] + "\\IPC$ /user:" + user + " \"" + pass + "\"");
            RunHidden("net", "use \\\\" + Hosts[0] + "\\IPC$ /delete /y");
            // Exit code 0 means the login worked. Any other exit, including a -1 timeout, falls
            // through to classification.
            if (r.Code == 0) return 0;
            // Newlines are flattened so the whole net output fits on one log line.
            Log("AUTH fail code=" + r.Code + " out=" + r.Output.Replace("\r", " ").Replace("\n", " "));
            string o = r.Output;
            // The output is searched for a fixed set of error codes, and a match counts as bad
            // credentials. Anything else is treated as a transport problem; for example, a
            // timed-out run with none of the codes returns 2.
            if (o.Contains("1326") || o.Contains("1327") || o.Contains("1330") ||
                o.Contains("1331") || o.Contains("1909"))
                return 1;
            return 2;
        }

        // lasting per-host credential (for every future automatic drive)
        private static void StoreCred(string target, string user, string pass)
        {
            // Stores a per-host credential with cmdkey. Later net use calls that pass no /user, as
            // RefreshWork makes through MapAll, rely on it. The password is wrapped in double
            // quotes, which is why ConnectWork rejects passwords containing a quote.
            RunHidden("cmdkey", "/add:" + target + " /user:" + user + " /pass:\"" + pass + "\"");
        }

        // Persistent mapping (survives logout/reboot)
        private static bool MapDrive(string drive, string host, string share, string user, string pass)
        {
            // The share name equals the letter. For example, MapDrive("Z", h, "G", u, p) gives
            // "use Z: \\h\G /user:u "p" /persistent:yes". Credentials are added only when both are
            // non-empty; otherwise net falls back to stored or current credentials.
            string args = "use " + drive + ": \\\\" + host + "\\" + share;
            if (!String.IsNullOrEmpty(user) && !String.IsNullOrEmpty(pass))
                args += " /user:" + user + " \"" + pass + "\"";
            args += " /persistent:yes";
            RunResult r = RunCapture("net", args);
            // Only failures are logged, with the exit code and the flattened output, to help with
            // later diagnosis.
            if (r.Code != 0)
                Log("map " + share + "->" + drive + " FAIL code=" + r.Code + " out=" + r.Output.Replace("\r", " ").Replace("\n", " "));
            return r.Code == 0;
        }

        /// <summary>
        /// Compares only the first character of each logical-drive root with the first character of
        /// letter, ignoring case; letter must be non-empty. If the drive list cannot be read, the
        /// letter counts as free.
        /// </summary>
        private static bool LetterInUse(string letter)
        {
            try
            {
                foreach (string d in Directory.GetLogicalDrives())
                {
                    if (d.Length > 0 && Char.ToUpper(d[0]) == Char.ToUpper(letter[0])) return true;
                }
            }
            catch { }
            return false;
        }

        // UNC the given drive letter points to ("" if not a UNC mapping)
        private static string RemoteOf(string letter)
        {
            // Takes the text from the first "\\" in the net use output up to the next whitespace.
            // For example, a line containing "\\h\G" followed by spaces yields "\\h\G". When there
            // is no "\\" at all, a local or unused letter, the result is "".
            RunResult r = RunCapture("net", "use " + letter + ":");
            int i = r.Output.IndexOf("\\\\");
            if (i < 0) return "";
            string s = r.Output.Substring(i);
            int d = s.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' });
            return (d > 0 ? s.Substring(0, d) : s).Trim();
        }

        // share letters of the servers -> never used for mirrors
        private static readonly string[] ShareLetters = new string[] { "G", "F", "M", "E", "H", "N" };

        // Highest free letter from Z down to K that is not one of the servers' own share letters.
        private static string FirstFreeLetter(List<string> reserved)
        {
            // Walks from Z down to K and returns the first letter that is neither present nor in
            // reserved. For example, with Z in use, Y reserved and X free, the result is X. If
            // every letter in that range is taken, the result is "".
            for (char c = 'Z'; c >= 'K'; c--)
            {
                string l = c.ToString();
                if (LetterInUse(l)) continue;
                bool res = false;
                foreach (string r in reserved)
                    if (String.Equals(r, l, StringComparison.OrdinalIgnoreCase)) { res = true; break; }
                if (!res) return l;
            }
            return "";
        }

        // Explorer label for the mapped share via registry
        private static void SetDriveLabel(string host, string share, string label)
        {
            // Writes Explorer's display name for the UNC path into a per-user key named
            // "##host#share". For host h and share G, the key ends in "##h#G" and the label is
            // "Диск G". The /f flag overwrites any existing value without a prompt.
            string key = "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MountPoints2\\##" + host + "#" + share;
            RunHidden("reg", "add \"" + key + "\" /v _LabelFromReg /d \"" + label + "\" /f");
        }

        private static void RemoveDrive(string letter)
        {
            // Deletes one drive mapping without confirmation; /delete also drops the persistent
            // entry.
            RunHidden("net", "use " + letter + ": /delete /y");
        }

        // Wipe leftovers (including stale connections to sleeping/missing hosts)
        private void CleanupSessions()
        {
            RemoveAllMirrors();   // mirrors point INTO our drive letters -> must go first, before net use
            // Lists the current connections and keeps lines that mention either host by substring.
            // The first token shaped like "X:" on such a line is the drive letter to delete. Lines
            // without a drive letter are left to the per-host deletes below.
            RunResult r = RunCapture("net", "use");
            foreach (string line in r.Output.Replace("\r", "").Split(new char[] { '\n' }))
            {
                if (line.IndexOf(Hosts[0]) < 0 && line.IndexOf(Hosts[1]) < 0)
                    continue;
                foreach (string tok in line.Split(new char[] { ' ', '\t' }))
                {
                    if (tok.Length == 2 && tok[1] == ':' && Char.IsLetter(tok[0]))
                    {
                        RemoveDrive(tok[0].ToString());
                        break;
                    }
                }
            }
            // Drops any remaining connection to each server as a whole, covering entries the
            // letter loop could not remove.
            RunHidden("net", "use \\\\" + Hosts[0] + " /delete /y");
            RunHidden("net", "use \\\\" + Hosts[1] + " /delete /y");
        }

        // Cheap check that a specific share is meant to be openable by the signed-in user
        private static bool ShareAccessible(string host, string share, string user, string pass)
        {
            // Makes a connection to the share with no drive letter and then deletes it; the share
            // is named after its letter. Success means the current or stored credentials may open
            // it. MapAll calls this before mapping so that an inaccessible share is skipped rather
            // than left half-mapped.
            string args = "use \\\\" + host + "\\" + share;
            if (!String.IsNullOrEmpty(user) && !String.IsNullOrEmpty(pass))
                args += " /user:" + user + " \"" + pass + "\"";
            RunResult r = RunCapture("net", args);
            RunHidden("net", "use \\\\" + host + "\\" + share + " /delete /y");
            if (r.Code != 0) Log("probe " + share + " no-access code=" + r.Code);
            return r.Code == 0;
        }

        /// <summary>
        /// Hosts that fail the TCP probe are added to down and skipped. A failed net view is only
        /// logged, so that host is missing from both down and the result.
        /// </summary>
        private static List<string[]> DiscoverShares(List<string> down)
        {
            List<string[]> list = new List<string[]>();
            foreach (string host in Hosts)
            {
                if (!TcpOk(host))
                {
                    down.Add(host);
                    continue;
                }
                RunResult r = RunCapture("net", "view \\\\" + host);
                if (r.Code != 0)
                {
                    Log("net view fail " + host + " code=" + r.Code);
                    continue;
                }
                // Takes the first word of each trimmed line. For example, a line starting "G"
                // followed by spaces and more columns gives "G", while a header or a longer share
                // name is skipped because its first word is not one character.
                foreach (string raw in r.Output.Replace("\r", "").Split(new char[] { '\n' }))
                {
                    string line = raw.Trim();
                    if (line.Length == 0) continue;
                    string name = line;
                    int sp = line.IndexOfAny(new char[] { ' ', '\t' });
                    if (sp > 0) name = line.Substring(0, sp);
                    // Only shares whose name is a single letter A–Z count as drives; a lowercase
                    // name is upper-cased first.
                    if (name.Length != 1) continue;
                    char c = name[0];
                    if (c >= 'a' && c <= 'z') c = Char.ToUpper(c);
                    if (c < 'A' || c > 'Z') continue;
                    string letter = c.ToString();
                    bool exists = false;
                    // Duplicates are checked per host and letter, so the same letter offered by
                    // both servers appears twice and both are tried.
                    foreach (string[] x in list) { if (x[0] == host && x[1] == letter) { exists = true; break; } }
                    if (!exists) list.Add(new string[] { host, letter });
                }
            }
            return list;
        }

        /// <summary>
        /// Returns how many shares ended up mapped or were already mapped correctly. The report
        /// string grows line by line and is pushed to lblResult after each share, so the user sees
        /// progress.
        /// </summary>
        private int MapAll(string user, string pass)
        {
            int count = 0;
            string report = "";

            List<string> down = new List<string>();
            List<string[]> shares = DiscoverShares(down);

            foreach (string h in down)
                report += "   Сервер " + h + " недоступен — его диски пропущены\r\n";
            // Unreachable servers are listed first, before any share lines are added.
            Ui(delegate { lblResult.Text = report; });

            if (shares.Count == 0)
            {
                // The "nothing found" message appears only when no server was reported as down;
                // otherwise the down lines already explain the empty result.
                if (report.Length == 0) report = "   Доступных дисков на серверах не найдено.\r\n";
                Ui(delegate { lblResult.Text = report; });
                return 0;
            }

            // all drive letters offered by the servers — never reuse one of these for a conflicting drive
            List<string> reserved = new List<string>();
            // Collects every distinct letter the servers offer. FirstFreeLetter skips these, so a
            // relocated drive never takes a letter that another server share expects.
            foreach (string[] s in shares) if (!reserved.Contains(s[1])) reserved.Add(s[1]);

            foreach (string[] sh in shares)
            {
                string host = sh[0];
                string letter = sh[1];

                UiStatus("Проверяю диск " + letter + " …", Kind.Neutral);

                // The TCP check is repeated per share because a host can drop between discovery
                // and mapping.
                if (!TcpOk(host))
                {
                    report += "   " + letter + ":  сервер недоступен — пропущен\r\n";
                    Ui(delegate { lblResult.Text = report; });
                    continue;
                }

                if (!ShareAccessible(host, letter, user, pass))
                {
                    report += "   " + letter + ":  нет доступа — пропущен\r\n";
                    Ui(delegate { lblResult.Text = report; });
                    continue;
                }

                UiStatus("Подключаю диск " + letter + " …", Kind.Neutral);

                string mapLetter = letter;
                string ourUnc = "\\\\" + host + "\\" + letter;

                // An occupied letter that already points to this exact UNC path, compared without
                // regard to case, counts as success and only gets its label refreshed. Any other
                // occupant, such as a local disk with no remote path, forces a relocation.
                if (LetterInUse(letter))
                {
                    if (String.Equals(RemoteOf(letter), ourUnc, StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                        SetDriveLabel(host, letter, "Диск " + letter);
                        report += "   " + letter + ":  уже подключён\r\n";
                        Ui(delegate { lblResult.Text = report; });
                        continue;
                    }
                    // conflicting / occupied letter -> one free session drive
                    mapLetter = FirstFreeLetter(reserved);
                    // Example: G is taken by a local disk, so RemoteOf returns "" and
                    // FirstFreeLetter gives, say, Z; the share is mapped as Z: but labelled "Диск
                    // G".
                    if (String.IsNullOrEmpty(mapLetter))
                    {
                        report += "   " + letter + ":  нет свободной буквы — не подключён\r\n";
                        Ui(delegate { lblResult.Text = report; });
                        continue;
                    }
                }

                // "stored" is true when net use exited with 0.
                bool stored = MapDrive(mapLetter, host, letter, user, pass);

                if (stored)
                {
                    count++;
                    SetDriveLabel(host, letter, "Диск " + letter);
                    // mapLetter differs from letter only after a relocation, and the report then
                    // explains which letter was used instead.
                    if (mapLetter == letter)
                        report += "   " + letter + ":  подключён\r\n";
                    else
                        report += "   " + letter + ":  буква " + letter + ": была занята другим диском, поэтому диск " + letter + " подключён как " + mapLetter + ": (в проводнике он подписан «Диск " + letter + "»)\r\n";
                }
                else
                {
                    report += "   " + letter + ":  не удалось подключить — пропущен\r\n";
                }

                Ui(delegate { lblResult.Text = report; });
            }

            return count;
        }

        /// <summary>
        /// Having both the tunnel prefix and the office prefix while the server is unreachable is
        /// read as a home network on the same subnet. The VPN button is hidden in that case because
        /// the tunnel is already up. Any other combination shows the VPN button.
        /// </summary>
        private void ReportNoConnection()
        {
            List<string> ips = LocalIPs();
            bool tunnel = ips.Exists(x => x.StartsWith("10.8.0."));
            bool office = ips.Exists(x => x.StartsWith("192.168.1."));
            if (tunnel && office)
            {
                Log("CONFLICT subnet: tunnel up + local 192.168.1.x + server unreachable. IPs=" + String.Join(",", ips.ToArray()));
                ShowVpn(false);
                UiStatus("Конфликт сетей: ваша домашняя сеть тоже 192.168.1.x — из-за этого VPN не достаёт до сервера. Нажмите «Диагностика» и отправьте администратору.", Kind.Bad);
            }
            else
            {
                ShowVpn(true);
                UiStatus("Нет связи. Из дома — включите VPN (WireGuard) кнопкой ниже; в офисе — проверьте сеть.", Kind.Bad);
            }
        }

        // ─── background work ───────────────────────────────

        private void CheckWork()
        {
            // Only reports reachability; it never touches drives or credentials.
            UiStatus("Проверяю связь…", Kind.Neutral);
            if (ServerReachable())
            {
                ShowVpn(false);
                UiStatus("Связь с сервером есть. Введите логин и пароль, затем «Подключить диски».", Kind.Ok);
            }
            else
            {
                ReportNoConnection();
            }
        }

        private void ConnectWork()
        {
            string user = null, pass = null;
            // Text-box values must be read on the UI thread. Because Ui blocks until the delegate
            // has run, user and pass are set before the checks below.
            Ui(delegate
            {
                user = txtUser.Text.Trim();
                pass = txtPass.Text;
            });

            if (String.IsNullOrEmpty(user) || String.IsNullOrEmpty(pass))
            {
                UiStatus("Введите логин и пароль.", Kind.Bad);
                return;
            }

            // These values are spliced into command lines, the password inside double quotes and
            // the login unquoted. A quote in either, or whitespace in the login, would break the
            // argument list, so they are rejected before any command runs.
            if (user.IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0 || pass.IndexOf('"') >= 0)
            {
                UiStatus("Логин и пароль не должны содержать кавычки, а логин — пробелы.", Kind.Bad);
                return;
            }

            UiStatus("Проверяю связь…", Kind.Neutral);
            if (!ServerReachable())
            {
                ReportNoConnection();
                return;
            }
            ShowVpn(false);

            UiStatus("Проверяю логин и пароль…", Kind.Neutral);
            // Old drives, mirrors and sessions are cleared before the credential check, so the
            // probe starts from a clean slate.
            CleanupSessions();
            // 0 continues, 1 means a wrong login or password, and 2 means the check itself could
            // not complete.
            int auth = AuthCheck(user, pass);
            if (auth == 1)
            {
                UiStatus("Неверный логин или пароль.", Kind.Bad);
                return;
            }
            if (auth == 2)
            {
                UiStatus("Не удалось проверить данные — проверьте VPN/связь. Если повторяется — «Диагностика».", Kind.Bad);
                return;
            }

            // lasting per-host credential so every future automatic "net use" just works
            StoreCred(Hosts[0], user, pass);
            // Credentials are stored for both hosts only after AuthCheck succeeded, so a mistyped
            // password is never saved.
            StoreCred(Hosts[1], user, pass);

            int got = MapAll(user, pass);
            // The login is saved even when no drive could be mapped, because the credentials
            // themselves were accepted.
            SaveUser(user);
            Ui(delegate { UpdateWho(); });

            if (got > 0)
                UiStatus("Готово! Подключено дисков: " + got + ". Откройте «Этот компьютер».", Kind.Ok);
            else
                UiStatus("Логин верный, но доступных дисков нет (обратитесь к администратору).", Kind.Bad);
        }

        private void RefreshWork()
        {
            // Refresh never asks for a password; it depends on the saved login and on the
            // credentials StoreCred kept.
            string user = LoadUser();
            if (String.IsNullOrEmpty(user))
            {
                UiStatus("Сначала выполните вход: введите логин и пароль и нажмите «Подключить диски».", Kind.Bad);
                return;
            }

            UiStatus("Проверяю связь…", Kind.Neutral);
            if (!ServerReachable())
            {
                ReportNoConnection();
                return;
            }
            ShowVpn(false);

            UiStatus("Обновляю доступы…", Kind.Neutral);
            CleanupSessions();
            // Empty strings make MapDrive and ShareAccessible omit /user, so net uses the stored
            // per-host credentials. If those are stale, every share fails and the message suggests
            // signing in again.
            int got = MapAll("", "");
            if (got > 0)
                UiStatus("Обновлено! Сейчас доступно дисков: " + got + ".", Kind.Ok);
            else
                UiStatus("Не удалось обновить. Возможно, изменился пароль — выполните вход заново.", Kind.Bad);
        }

        private void DisconnectWork()
        {
            // Removes mirrors and mappings only. The stored credentials and the saved login stay,
            // so "Обновить доступы" still works afterwards.
            CleanupSessions();
            Ui(delegate { lblResult.Text = ""; });
            UiStatus("Диски отключены.", Kind.Neutral);
        }

        /// <summary>
        /// ServerReachable can take several seconds, so this must run off the UI thread; OnDiag
        /// calls it from RunBg. The subnet-conflict line uses the same test as ReportNoConnection,
        /// and the report ends with the last 25 log lines.
        /// </summary>
        private string DiagReport()
        {
            List<string> ips = LocalIPs();
            bool tun = ips.Exists(x => x.StartsWith("10.8.0."));
            bool off = ips.Exists(x => x.StartsWith("192.168.1."));
            bool srv = ServerReachable();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== Диагностика «Рабочие диски» v" + VERSION + " ===");
            sb.AppendLine("Время: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Пользователь (логин): " + (LoadUser() == "" ? "—" : LoadUser()));
            sb.AppendLine("Компьютер / Windows-польз.: " + Environment.MachineName + " / " + Environment.UserName);
            sb.AppendLine("ОС: " + Environment.OSVersion.ToString());
            sb.AppendLine("Локальные IP-адреса: " + (ips.Count == 0 ? "—" : String.Join(", ", ips.ToArray())));
            sb.AppendLine("VPN-туннель (10.8.0.x): " + (tun ? "есть" : "нет"));
            sb.AppendLine("Локальная сеть 192.168.1.x: " + (off ? "да" : "нет"));
            sb.AppendLine("Сервер 192.168.1.50/.51 доступен: " + (srv ? "да" : "НЕТ"));
            sb.AppendLine("Похоже на конфликт подсетей: " +
                (tun && off && !srv ? "ВЕРОЯТНО (дом 192.168.1.x = офис 192.168.1.x)" : "нет"));
            sb.AppendLine("");
            sb.AppendLine("--- последние события ---");
            sb.AppendLine(RecentLog(25));
            return sb.ToString();
        }

        // ─── event handlers ───────────────────────────────

        private void OnDiag(object s, EventArgs e)
        {
            RunBg(delegate
            {
                // The report is written to a file and also copied to the clipboard. Errors in
                // either step are swallowed, so the status message appears regardless.
                string rep = DiagReport();
                string file = Path.Combine(CfgDir(), "диагностика.txt");
                try { File.WriteAllText(file, rep); } catch { }
                // The clipboard call is marshalled to the UI thread, which is the STA thread the
                // Windows clipboard requires.
                Ui(delegate { try { Clipboard.SetText(rep); } catch { } });
                UiStatus("Диагностика скопирована в буфер — вставьте в сообщение администратору. Файл: " + file, Kind.Ok);
            });
        }

        private void OnHelp(object s, EventArgs e)
        {
            // Opens the help page in the default browser through the shell; any failure to launch
            // is ignored.
            try { Process.Start("https://help.example/"); } catch { }
        }

        private void OnVpn(object s, EventArgs e)
        {
            // Opens the VPN download page the same way, with errors ignored.
            try { Process.Start("https://www.wireguard.com/install/"); } catch { }
        }

        /// <summary>
        /// Each of these handlers wraps its job in RunBg, so the inputs are locked and errors are
        /// reported the same way for all of them.
        /// </summary>
        private void OnConnect(object s, EventArgs e)
        {
            RunBg(ConnectWork);
        }

        private void OnRefresh(object s, EventArgs e)
        {
            RunBg(RefreshWork);
        }

        private void OnDisconnect(object s, EventArgs e)
        {
            RunBg(DisconnectWork);
        }

        private void OnCheck(object s, EventArgs e)
        {
            RunBg(CheckWork);
        }

        // ─── mirror drive (папка → короткий путь для Excel) ───────────────────────────
        // Создаёт диск (без прав администратора) с буквой из P–Z, указывающий на выбранную
        // пользователем папку на сетевом диске: её содержимое доступно по КОРОТКОМУ пути (X:\...),
        // с которым Excel открывает длинные имена файлов и ссылки. Реализация — встроенная
        // утилита Windows «subst». Учёт зеркал: буква + целевой путь в «mirrors.cfg», живые буквы —
        // из вывода «subst», чтобы зеркала можно было корректно снять.

        private static readonly object MirrorLock = new object();

        /// <summary>
        /// Each line of the file holds one mirror as the upper-case letter, a tab and the target
        /// folder.
        /// </summary>
        private static string MirrorsCfg()
        {
            return Path.Combine(CfgDir(), "mirrors.cfg");
        }

        /// <summary>
        /// Walks from Z down to P and returns the first letter that is neither present nor one of
        /// the servers' share letters. For example, with Z and Y taken, the result is X. If nothing
        /// is free, the result is "".
        /// </summary>
        private static string PickMirrorLetter()
        {
            for (char c = 'Z'; c >= 'P'; c--)
            {
                string L = c.ToString();
                if (LetterInUse(L)) continue;
                bool reserved = false;
                foreach (string s in ShareLetters)
                    if (String.Equals(s, L, StringComparison.OrdinalIgnoreCase)) { reserved = true; break; }
                if (!reserved) return L;
            }
            return "";
        }

        private static void RecordMirror(string letter, string target)
        {
            // Keeps only the first character, upper-cased, so "z:" and "Z" are recorded the same
            // way.
            string L = letter.Substring(0, 1).ToUpper();
            lock (MirrorLock)
            {
                try
                {
                    List<string> lines = new List<string>();
                    if (File.Exists(MirrorsCfg()))
                    {
                        foreach (string raw in File.ReadAllLines(MirrorsCfg()))
                        {
                            if (raw.Trim().Length == 0) continue;
                            string[] p = raw.Split(new char[] { '\t' });
                            // Drops any existing line for the same letter, so a letter is replaced
                            // rather than duplicated. For example, a file holding Z→G:\a becomes
                            // Z→G:\b after recording Z→G:\b. Other lines are kept as read.
                            if (p.Length >= 1 && !String.Equals(p[0].Trim(), L, StringComparison.OrdinalIgnoreCase)) lines.Add(raw);
                        }
                    }
                    lines.Add(L + "\t" + target);
                    // The whole file is rewritten under MirrorLock, so a concurrent
                    // RemoveAllMirrors cannot interleave its own rewrite.
                    File.WriteAllText(MirrorsCfg(), String.Join("\r\n", lines.ToArray()) + "\r\n");
                }
                catch (Exception ex) { Log("RecordMirror fail " + ex.Message); }
            }
        }

        /// <summary>
        /// Rows with fewer than two tab-separated fields are skipped, letters are upper-cased, and
        /// a read error returns whatever was parsed so far.
        /// </summary>
        private static List<string[]> LoadMirrorRecords()
        {
            List<string[]> rows = new List<string[]>();
            try
            {
                if (File.Exists(MirrorsCfg()))
                {
                    foreach (string raw in File.ReadAllLines(MirrorsCfg()))
                    {
                        if (raw.Trim().Length == 0) continue;
                        string[] p = raw.Split(new char[] { '\t' });
                        if (p.Length >= 2) rows.Add(new string[] { p[0].Trim().ToUpper(), p[1].Trim() });
                    }
                }
            }
            catch { }
            return rows;
        }

        /// <summary>
        /// Runs subst with no arguments and keeps lines whose second character is ':' and that
        /// contain "=&gt;". For example, "Z:\: =&gt; G:\a" gives "Z". A non-zero exit gives an
        /// empty list, which makes every recorded mirror look already gone.
        /// </summary>
        private static List<string> SubstLiveLetters()
        {
            List<string> live = new List<string>();
            RunResult r = RunCapture("subst", "");
            if (r.Code != 0) return live;
            foreach (string raw in r.Output.Replace("\r", "").Split(new char[] { '\n' }))
            {
                string ln = raw.Trim();
                if (ln.Length < 2 || ln[1] != ':' || ln.IndexOf("=>") < 0) continue;
                live.Add(Char.ToUpper(ln[0]).ToString());
            }
            return live;
        }

        private static bool RemoveMirror(string letter)
        {
            // Removes a subst drive by its first character, upper-cased; true only when subst
            // exited with 0.
            return RunHidden("subst", letter.Substring(0, 1).ToUpper() + ": /d") == 0;
        }

        /// <summary>
        /// Removes only mirrors that are both recorded and currently live. Subst drives that were
        /// never recorded are left alone. Records whose removal failed are kept for a later
        /// attempt, and records no longer live are dropped.
        /// </summary>
        private void RemoveAllMirrors()
        {
            lock (MirrorLock)
            {
                List<string[]> keep = new List<string[]>();
                try
                {
                    List<string> live = SubstLiveLetters();
                    foreach (string[] r in LoadMirrorRecords())
                    {
                        bool ourLive = false;
                        foreach (string L in live) if (String.Equals(L, r[0], StringComparison.OrdinalIgnoreCase)) { ourLive = true; break; }
                        if (!ourLive) continue;   // отменён вручную через «subst X: /d» — запись устарела
                        if (RemoveMirror(r[0])) Log("mirror removed " + r[0]);
                        else { keep.Add(r); Log("mirror remove FAILED " + r[0]); }
                    }
                }
                catch (Exception ex) { Log("RemoveAllMirrors fail " + ex.Message); }
                try
                {
                    // With nothing to keep, the file is deleted; File.Delete does not throw for a
                    // missing file.
                    if (keep.Count == 0) File.Delete(MirrorsCfg());
                    else
                    {
                        List<string> lines = new List<string>();
                        foreach (string[] r in keep) lines.Add(r[0] + "\t" + r[1]);
                        File.WriteAllText(MirrorsCfg(), String.Join("\r\n", lines.ToArray()) + "\r\n");
                    }
                }
                catch { }
            }
        }

        private void OnMirror(object s, EventArgs e)
        {
            RunBg(MirrorWork);
        }

        /// <summary>
        /// Returns a root such as "G:\" for the first ready network drive, or "". It only sets
        /// where the folder dialog starts.
        /// </summary>
        private static string FirstNetworkDriveRoot()
        {
            try
            {
                foreach (DriveInfo di in DriveInfo.GetDrives())
                    if (di.DriveType == DriveType.Network && di.IsReady) return di.Name;
            }
            catch { }
            return "";
        }

        private void MirrorWork()
        {
            string chosen = null;
            string start = FirstNetworkDriveRoot();
            // The dialog must run on the UI thread with the form as owner. Invoke blocks the
            // worker until the dialog closes, so chosen is final afterwards.
            Ui(delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                {
                    d.Description = "Выберите папку на сетевом диске (G:, F: …) — для неё будет создан короткий путь (диск-зеркало), чтобы открывались длинные файлы и ссылки в Excel.";
                    d.ShowNewFolderButton = false;
                    try { d.RootFolder = Environment.SpecialFolder.MyComputer; } catch { }
                    if (!String.IsNullOrEmpty(start)) { try { d.SelectedPath = start; } catch { } }
                    if (d.ShowDialog(this) == DialogResult.OK) chosen = d.SelectedPath;
                }
            });
            if (String.IsNullOrEmpty(chosen))
            {
                UiStatus("Создание зеркала отменено.", Kind.Neutral);
                return;
            }
            // Requires a drive-letter path. For example, "\\h\G\x" is rejected because it starts
            // with a backslash and has no colon in the second position.
            if (chosen.Length < 3 || chosen[1] != ':' || chosen[0] == '\\')
            {
                UiStatus("Нужна папка на СЕТЕВОМ ДИСКЕ с буквой (G:, F: …), а не сетевая папка вида \\\\сервер\\общий. Сначала «Подключить диски», затем выберите папку внутри диска G: или F:.", Kind.Bad);
                return;
            }
            // Trailing backslashes are stripped, so choosing "G:\" leaves "G:" with length 2 and
            // is rejected as a drive root.
            string target = chosen.TrimEnd(new char[] { '\\' });
            if (target.Length <= 2)
            {
                UiStatus("Выберите ПАПКУ внутри диска (например, G:\\32_Отдел\\…), а не сам диск — для корня зеркало не требуется.", Kind.Bad);
                return;
            }
            if (!Directory.Exists(chosen))
            {
                UiStatus("Папка не найдена: " + chosen, Kind.Bad);
                return;
            }
            string drive = Char.ToUpper(chosen[0]).ToString();
            bool netDrive = false;
            // DriveInfo is tried first. If it fails or does not report a network drive, RemoteOf
            // asks net use whether the letter maps to a UNC path.
            try { netDrive = new DriveInfo(drive).DriveType == DriveType.Network; } catch { }
            if (!netDrive && String.IsNullOrEmpty(RemoteOf(drive)))
            {
                UiStatus("Папка «" + chosen + "» не на сетевом диске. Зеркало создаётся для папки на диске G:/F:. Сначала «Подключить диски».", Kind.Bad);
                return;
            }
            List<string> live = SubstLiveLetters();
            foreach (string[] r in LoadMirrorRecords())
            {
                // Targets are compared without case or trailing backslash. Only a match whose
                // letter is still live is reused; a recorded but dead mirror falls through and a
                // new one is created.
                if (String.Equals(r[1].TrimEnd(new char[] { '\\' }), target.TrimEnd(new char[] { '\\' }), StringComparison.OrdinalIgnoreCase))
                {
                    bool ourLive = false;
                    foreach (string L in live) if (String.Equals(L, r[0], StringComparison.OrdinalIgnoreCase)) { ourLive = true; break; }
                    if (ourLive)
                    {
                        try { Process.Start("explorer.exe", r[0] + ":\\"); } catch { }
                        UiStatus("Зеркало на эту папку уже есть — диск " + r[0] + ":. Открываю его. Открывайте файлы из диска " + r[0] + ":.", Kind.Ok);
                        return;
                    }
                }
            }
            string letter = PickMirrorLetter();
            if (String.IsNullOrEmpty(letter))
            {
                UiStatus("Нет свободной буквы для зеркала (заняты P–Z). Отключите лишние диски/зеркала и повторите.", Kind.Bad);
                return;
            }
            UiStatus("Создаю зеркало " + letter + ": …", Kind.Neutral);
            // The target is quoted so paths with spaces reach subst as one argument.
            RunResult r2 = RunCapture("subst", letter + ": \"" + target + "\"");
            if (r2.Code != 0)
            {
                Log("subst create " + letter + " -> " + target + " FAIL code=" + r2.Code + " out=" + r2.Output.Replace("\r", " ").Replace("\n", " "));
                UiStatus("Не удалось создать зеркало (код " + r2.Code + "). Проверьте, что диск подключён, и повторите. Если повторяется — «Диагностика».", Kind.Bad);
                return;
            }
            // The mirror is recorded only after subst succeeded, so the file never lists a letter
            // that subst refused.
            RecordMirror(letter, target);
            Log("mirror " + letter + " -> " + target);
            try { Process.Start("explorer.exe", letter + ":\\"); } catch { }
            UiStatus("Готово! Создан диск-зеркало " + letter + ": — открывайте вашу таблицу ИЗ диска " + letter + ":. Путь стал коротким, длинные файлы и ссылки в Excel должны открываться. Зеркало исчезнет при «Отключить диски» или выходе из системы.", Kind.Ok);
        }
    }
}
