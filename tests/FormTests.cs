/*
 * Checks frmMain and frmTryIconMsg against WebSrv.ini. The window's controls must show stored or
 * default settings, the prompt menu and the tray notice must store the prompt flag, and the browse
 * menu must offer the listener's address. Private controls are reached by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using WebSrv;
using Xunit;

namespace WebSrv.Tests
{
    public class FormTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so deleting the INI here starts every test
        /// with nothing stored.
        /// </summary>
        public FormTests()
        {
            File.Delete(Path.Combine(RequestProcessor.GetDataFolder(), "WebSrv.ini"));
        }

        [Fact]
        public void WindowShowsTheStoredSettings()
        {
            frmMain.WritePrivateProfileString("set", "port", "9001");
            frmMain.WritePrivateProfileString("set", "root", @"\www2");
            // Because this is a verbatim string, the stored value holds a literal backslash-n, and
            // the window turns it into two lines.
            frmMain.WritePrivateProfileString("set", "homepage", @"a.htm\nb.htm");
            frmMain.WritePrivateProfileString("set", "EnableBrowse", "0");
            frmMain.WritePrivateProfileString("set", "WriteLog", "0");
            frmMain.WritePrivateProfileString("set", "Prompt", "0");

            using (frmMain form = new frmMain())
            {
                Assert.Equal("9001", form.Controls["txtPort"].Text);
                Assert.Equal(@"\www2", form.Controls["comboRoot"].Text);
                Assert.Equal(new[] { "a.htm", "b.htm" }, ((TextBox)form.Controls["txtPages"]).Lines);
                Assert.False(((CheckBox)form.Controls["chkBrowse"]).Checked);
                Assert.False(((CheckBox)form.Controls["checkWriteLog"]).Checked);
                Assert.False(form.__prompt);
            }
        }

        [Fact]
        public void WindowShowsDefaultsWhenNothingIsStored()
        {
            // With no INI, these are the values the window falls back to.
            using (frmMain form = new frmMain())
            {
                Assert.Equal("8011", form.Controls["txtPort"].Text);
                Assert.Equal(@"\", form.Controls["comboRoot"].Text);
                Assert.Equal("index.htm", form.Controls["txtPages"].Text);
                Assert.True(((CheckBox)form.Controls["chkBrowse"]).Checked);
                Assert.True(((CheckBox)form.Controls["checkWriteLog"]).Checked);
                Assert.True(form.__prompt);
            }
        }

        [Fact]
        public void PromptMenuTogglesAndStoresThePrompt()
        {
            using (frmMain form = new frmMain())
            {
                // menuWarning is private, so it is fetched by reflection.
                ToolStripMenuItem menuWarning = (ToolStripMenuItem)typeof(frmMain)
                    .GetField("menuWarning", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

                // The prompt starts on, so the first click turns it off and stores 0, and the
                // second click turns it back on and stores 1.
                menuWarning.PerformClick();
                Assert.False(form.__prompt);
                Assert.False(menuWarning.Checked);
                Assert.Equal("0", frmMain.GetPrivateProfileString("set", "Prompt"));

                menuWarning.PerformClick();
                Assert.Equal("1", frmMain.GetPrivateProfileString("set", "Prompt"));
            }
        }

        [Fact]
        public void BrowseMenuListsTheAddressOfTheOnlyListener()
        {
            // The listener is never started, because the menu is built only from the static list;
            // Loopback shows as 127.0.0.1.
            WebSrvMain.Listeners.Add(new TcpListener(IPAddress.Loopback, 8011));
            try
            {
                using (frmMain form = new frmMain())
                {
                    // PerformClick does nothing on a button that cannot be selected, so the window
                    // must be shown first.
                    form.Show();
                    ((Button)form.Controls["btnBrowMore"]).PerformClick();
                    ContextMenuStrip menu = (ContextMenuStrip)typeof(frmMain)
                        .GetField("contextMenuStrip3", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

                    Assert.Equal("http://127.0.0.1:8011/", menu.Items.Cast<ToolStripItem>().Single().Tag);
                }
            }
            finally
            {
                // The list is static, so it is emptied even when an assertion fails.
                WebSrvMain.Listeners.Clear();
            }
        }

        [Fact]
        public void TrayMessageStopsPromptingWhenTicked()
        {
            using (frmMain form = new frmMain())
            using (frmTryIconMsg dlg = new frmTryIconMsg(form))
            {
                // Shown for the same reason as in the browse test: PerformClick needs a selectable
                // button.
                dlg.Show();
                dlg.Controls.OfType<CheckBox>().Single().Checked = true;
                dlg.Controls.OfType<Button>().Single().PerformClick();

                Assert.False(form.__prompt);
                Assert.Equal("0", frmMain.GetPrivateProfileString("set", "Prompt"));
            }
        }
    }
}
