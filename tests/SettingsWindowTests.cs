/*
 * Opens the settings window of the running program, checks what it shows from Settings.xml, edits
 * it and saves. The saved file is then read back through a new window or a new Settings. Dispose
 * runs after each test and undoes what Save and the tests change: the file content,
 * Global.domainname, and any settings window left open.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Brasatix.SIP.UA.UI;
using LumiSoft.SIP.UA;
using Xunit;

namespace Brasatix.Tests
{
    /// <summary>
    /// The window saves over Settings\Settings.xml beside this exe; each test puts the shipped
    /// file back.
    /// </summary>
    public class SettingsWindowTests : IDisposable
    {
        private static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "Settings.xml");
        /// <summary>
        /// Read when xUnit builds the class, that is, before each test.
        /// </summary>
        private readonly string shipped = File.ReadAllText(SettingsFile);
        private readonly App app;

        public SettingsWindowTests(App app)
        {
            this.app = app;
        }

        public void Dispose()
        {
            File.WriteAllText(SettingsFile, shipped);
            // Save sets the domain to what the form holds, so it is put back to the shipped
            // 127.0.0.1.
            Global.domainname = "127.0.0.1";
            app.Ui(delegate
            {
                foreach (wfrm_Settings open in Application.OpenForms.OfType<wfrm_Settings>().ToArray())
                {
                    open.Close();
                }
            });
        }

        private string[] Texts(wfrm_Settings settings, params string[] fields)
        {
            // Reads the Text of private controls of the window on the window's thread.
            return app.Ui(() => fields.Select(f => App.Field<Control>(settings, f).Text).ToArray());
        }

        [Fact]
        public void SettingsEntryOpensPanelsAndSaveWritesThemBack()
        {
            app.UseDemo();
            // BeginInvoke lets the test thread go on without waiting for the menu click to return;
            // the test then waits for the window to open.
            Global.wfrm_Main.BeginInvoke((MethodInvoker)(() => App.Field<MenuStrip>(Global.wfrm_Main, "m_pMenu").Items[0].PerformClick()));
            wfrm_Settings settings = null;
            App.WaitFor(() => (settings = app.Ui(() => Application.OpenForms.OfType<wfrm_Settings>().FirstOrDefault())) != null);

            string[] panels = { "m_panelBindings", "m_panelListenerSettings", "m_panelUploadSettings" };
            for (int i = 0; i < panels.Length; i++)
            {
                int index = i;
                app.Ui(() => App.Field<ListBox>(settings, "m_pList").SelectedIndex = index);
                // Selecting list entry i brings panel i to the front, at child index 0.
                Assert.Equal(0, app.Ui(() => settings.Controls.GetChildIndex(App.Field<Panel>(settings, panels[index]))));
            }
            string[] fields = { "m_BPortUdpTxt", "m_BSListenerPortTxt", "m_FtpUrl", "m_CDomainTxt" };
            // UDP port, listener port, FTP address and domain as shipped; the FTP address is
            // empty.
            Assert.Equal(new[] { "5070", "8081", "", "127.0.0.1" }, Texts(settings, fields));
            string[] changed = { "5080", "8085", "ftp://127.0.0.1/recordings", "sip.example.test" };
            app.Ui(delegate
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    App.Field<Control>(settings, fields[i]).Text = changed[i];
                }
            });

            string[] shown = app.MessageBoxOf(() => App.Field<Button>(settings, "m_SaveButton").PerformClick());

            Assert.Equal(new[] { "Information", "Details saved successfully..." }, shown);
            Assert.Equal("sip.example.test", Global.domainname);
            // A new window reads the saved file, so it shows the changed values.
            Assert.Equal(changed, Texts(app.Ui(() => new wfrm_Settings()), fields));
        }

        /// <summary>
        /// The form shows the last account and credential of the file and no GNo: Save writes
        /// the others back as they were.
        /// </summary>
        [Fact]
        public void SaveKeepsWhatTheFormDoesNotShow()
        {
            string other = "<Credentials><UserName>1003</UserName><Password>secret1003</Password><Domain>127.0.0.1</Domain></Credentials>"
                + "<Accounts><DisplayName>Other</DisplayName><UserName>1003</UserName><AOR>1003@127.0.0.1</AOR><Register>False</Register><RegisterInterval>60</RegisterInterval></Accounts>";
            // Inserts credential 1003 and account Other before the shipped credential, so the
            // shipped entries stay last.
            File.WriteAllText(SettingsFile, shipped.Replace("<Credentials>", other + "<Credentials>"));
            Settings started = Global.m_pSettings;
            // The edited file is loaded into Global.m_pSettings for this window, and the settings
            // from the start are put back in finally.
            Global.m_pSettings = new Settings(SettingsFile);
            try
            {
                wfrm_Settings settings = app.Ui(() => new wfrm_Settings());
                // The save handler is called directly; MessageBoxOf closes the confirmation it
                // shows.
                app.MessageBoxOf(() => settings.m_SaveButton_Click(null, EventArgs.Empty));
            }
            finally
            {
                Global.m_pSettings = started;
            }

            Settings saved = new Settings(SettingsFile);
            // Both entries survive in file order: the inserted 1003 with its 60 s interval first,
            // then the shipped 1001 with 3600 s.
            Assert.Equal(new[] { "secret1003", "secret1001" }, saved.m_pCredentials.Select(c => c.Password));
            Assert.Equal(new[] { "1003@127.0.0.1:60", "1001@127.0.0.1:3600" }, saved.Accounts.Select(a => a.AOR + ":" + a.RegisterInterval));
            Assert.Contains("<GNo>1</GNo>", File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void ValueMissingFromTheFileShowsItsDefault()
        {
            // Strips the RegisterInterval elements; the window built afterwards must show 3600 for
            // the missing value.
            File.WriteAllText(SettingsFile, Regex.Replace(shipped, "<RegisterInterval>.*</RegisterInterval>", ""));

            Assert.Equal(new[] { "3600" }, Texts(app.Ui(() => new wfrm_Settings()), "m_ARegisterIntervalTxt"));
        }
    }
}
