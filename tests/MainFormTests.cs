using System;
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
        private static readonly string State = Environment.GetEnvironmentVariable("STUBS_STATE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".brisavo-stubs");
        private static readonly string Cfg = Path.Combine(State, "config", "BrisaVo");
        private MainForm form;

        public MainFormTests()
        {
            Environment.SetEnvironmentVariable("BRISAVO_HOSTS", "127.0.0.1,127.0.0.2");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(State, "config"));
            Directory.CreateDirectory(State);
            foreach (string d in Directory.GetDirectories(State))
                if (Path.GetFileName(d) != "servers") Directory.Delete(d, true);
            foreach (string f in Directory.GetFiles(State)) File.Delete(f);
            Directory.CreateDirectory(Cfg);
        }

        public void Dispose()
        {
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
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private string Status
        {
            get { return Get<Label>("lblStatus").Text; }
        }

        // pumps the form's messages until its buttons are enabled again and no link check is running
        private void WaitIdle()
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!Get<Button>("btnConnect").Enabled || Status == "Проверяю связь…")
            {
                Assert.True(DateTime.Now < end, "the form stays busy: " + Status);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void Start_fills_the_saved_login_and_checks_the_link()
        {
            File.WriteAllText(Path.Combine(Cfg, "user.cfg"), "ivanov");
            Open();
            Assert.Equal("Вы авторизованы как: ivanov", Get<Label>("lblWho").Text);
            Assert.Equal("ivanov", Get<TextBox>("txtUser").Text);
            Assert.NotEqual("Проверяю связь…", Status);
        }
    }
}
