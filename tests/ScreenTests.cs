/*
 * Exercises MainForm's screens and menus end to end against the shared StubServer. The tests cover
 * display language, login checks and errors, saved login at start, the station list and its cache
 * file, replacing the account, the update menu, and the log and About windows. Each test first
 * sets the saved login with SaveState, opens the form with Open, waits for asynchronous server
 * answers with Pump, and closes the form. Private controls are read by their field names, so
 * renaming a control breaks these tests. WithHost points a test at another server, one with
 * altered data or an address that cannot answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Broadcaster.Tests.Ui;

namespace Broadcaster.Tests
{
    /* start, log in, saved login, station list, menus: through MainForm as Program starts it */
    [Collection("server")]
    public class ScreenTests
    {
        private readonly StubServer server;

        public ScreenTests(StubServer server)
        {
            this.server = server;
        }

        [Fact]
        public void StartWithoutSavedLoginShowsLoginScreenInRussian()
        {
            SaveState("", "");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The culture is switched before the form is built, so its resources load in Russian.
            // The finally block restores it, so a failing assert cannot leave later tests in
            // Russian.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                MainForm form = Open();
                Assert.True(Field<LoginForm>(form, "loginForm").Visible);
                Assert.False(Field<StationForm>(form, "stationForm").Visible);
                Assert.Equal("Транслятор", Field<ToolStripMenuItem>(form, "toolStripMenuBroadcaster").Text);
                Assert.Equal("Закрыть программу", Field<ToolStripMenuItem>(form, "toolStripMenuClose").Text);
                Close(form);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Fills the login form and clicks its button. The server's answer arrives asynchronously,
        /// so callers Pump for its outcome.
        /// </summary>
        private static void LogIn(MainForm form, string strLogin, string strPassword)
        {
            LoginForm loginForm = Field<LoginForm>(form, "loginForm");
            Field<TextBox>(loginForm, "textBoxLogin").Text = strLogin;
            Field<TextBox>(loginForm, "textBoxPassword").Text = strPassword;
            Field<Button>(loginForm, "buttonLogin").PerformClick();
        }

        private static Control.ControlCollection Cards(MainForm form)
        {
            return Field<Panel>(Field<StationForm>(form, "stationForm"), "panelListStation").Controls;
        }

        [Fact]
        public void RightLoginShowsStationCardsAndSavesLoginWithHash()
        {
            SaveState("", "");
            MainForm form = Open();
            LogIn(form, strLogin, strPassword);

            // Two cards appear only after the login and the station list answer have both arrived.
            Assert.True(Pump(() => Cards(form).Count == 2));
            Assert.True(Field<StationForm>(form, "stationForm").Visible);
            Assert.Equal(new[] { "Morning Wave", "Night Jazz" }, Cards(form).Cast<ControlStation>().Select(c => c.labelNameStation.Text));
            Assert.Equal(strLogin, AI.GetRegValue("login"));
            // The saved password is AI.Hash of what was typed, not the text itself.
            Assert.Equal(AI.Hash(strPassword), AI.GetRegValue("password"));
            Close(form);
        }

        [Fact]
        public void WrongPasswordShowsLoginError()
        {
            SaveState("", "");
            MainForm form = Open();
            LogIn(form, strLogin, "wrong");
            Label labelError = Field<Label>(Field<LoginForm>(form, "loginForm"), "labelLoginError");

            Assert.True(Pump(() => labelError.Visible));
            Assert.Equal("Wrong login or password", labelError.Text);
            // A refused login leaves the saved login empty.
            Assert.Equal("", AI.GetRegValue("login"));
            Close(form);
        }

        [Fact]
        public void EmptyPasswordShowsItsErrorAndSendsNoRequest()
        {
            SaveState("", "");
            // a request to this host would fail and show the login error
            WithHost("127.0.0.1:1", () =>
            {
                MainForm form = Open();
                LogIn(form, strLogin, "");
                LoginForm loginForm = Field<LoginForm>(form, "loginForm");

                // Waits long enough for any request to have failed and shown the login error.
                Pump(() => false, 2);
                Assert.True(Field<Label>(loginForm, "labelPasswordEmpty").Visible);
                Assert.False(Field<Label>(loginForm, "labelLoginEmpty").Visible);
                Assert.False(Field<Label>(loginForm, "labelLoginError").Visible);
                Close(form);
            });
        }

        [Fact]
        public void LoginWithPlusSignIsSentAsItIs()
        {
            SaveState("", "");
            MainForm form = Open();
            // A login with + and a password with & lead to the station list only if the server
            // receives both exactly as typed.
            LogIn(form, "dj+night", "night&day");

            Assert.True(Pump(() => Field<StationForm>(form, "stationForm").Visible));
            Assert.Equal("dj+night", AI.GetRegValue("login"));
            Close(form);
        }

        [Fact]
        public void SavedLoginLogsInAtStart()
        {
            SaveState(strLogin, strPassword);
            MainForm form = Open();

            // The LoggingIn screen shows at once, while the saved login is still being sent.
            Assert.True(Field<LoggingIn>(form, "loggingIn").Visible);
            Assert.True(Pump(() => Cards(form).Count == 2));
            Assert.Equal(strLogin, AI.GetLogin());
            Close(form);
        }

        [Fact]
        public void RefusedSavedLoginShowsLoginScreenWithError()
        {
            // The saved password no longer matches the server's, so the login at start is refused.
            SaveState(strLogin, "changed");
            MainForm form = Open();
            LoginForm loginForm = Field<LoginForm>(form, "loginForm");

            Assert.True(Pump(() => Field<Label>(loginForm, "labelLoginError").Visible));
            Assert.True(loginForm.Visible);
            Close(form);
        }

        [Fact]
        public void StationLackingFieldWritesNoCacheCountsDownAndAsksAgain()
        {
            SaveState("", "");
            MainForm form = Open();
            StationForm stationForm = Field<StationForm>(form, "stationForm");
            // The station list cache file. It is deleted first so its absence afterwards means
            // nothing was written.
            string strCache = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\VBroadcaster\\Station\\StationList";
            File.Delete(strCache);
            // Credentials are set directly, so the server's answer can be fed to
            // OnGetUserChannelsOK without logging in through the screen.
            AI.SetLoginAndPassword(strLogin, AI.Hash(strPassword));
            // A JSON tail shared by both channels. It stops inside logo_url, and each channel
            // completes it with its own file name.
            string strChannel = "\"lang\":\"RUSSIAN\",\"listeners\":1,\"mark\":\"4\",\"online\":false,\"logo_url\":\"http://" + server.strHost + "/logos/";

            // the second channel lacks its description, after both logo downloads have started
            stationForm.OnGetUserChannelsOK("{\"result\":\"OK\",\"channels\":[{\"id\":\"101\",\"title\":\"Morning Wave\",\"desc\":\"d\"," + strChannel + "morning.png\"},"
                + "{\"id\":\"102\",\"title\":\"Night Jazz\"," + strChannel + "jazz.png\"}]}");

            // The one channel without "desc" rejects the whole list: no cards appear and no cache
            // file is written.
            Assert.Empty(Cards(form));
            Assert.False(File.Exists(strCache));
            Label labelError = Field<Label>(stationForm, "labelStationsError");
            Assert.True(Pump(() => labelError.Text == "The connection is broken", 5));
            // when the countdown ends the list is asked again, and the server's answer makes the
            // cards: the downloads of the rejected list are not counted for it
            Assert.True(Pump(() => Cards(form).Count == 2));
            Close(form);
        }

        [Fact]
        public void LogosThatFailToDownloadLeaveCardsWithoutThem()
        {
            // the second server's data folder holds no logo files
            using (StubServer noLogos = StubServer.WithData("jazz.png", "missing.png"))
            {
                WithHost(noLogos.strHost, () =>
                {
                    SaveState(strLogin, strPassword);
                    MainForm form = Open();

                    Assert.True(Pump(() => Cards(form).Count == 2));
                    // Both cards still appear, each with a null image.
                    Assert.All(Cards(form).Cast<ControlStation>(), c => Assert.Null(c.pbStation.Image));
                    Close(form);
                });
            }
        }

        [Fact]
        public void ReplaceAccountClearsSavedLoginAndShowsEmptyLoginScreen()
        {
            SaveState("", "");
            MainForm form = Open();
            LogIn(form, strLogin, strPassword);
            Assert.True(Pump(() => Cards(form).Count == 2));

            // Replace account clears the saved login and password as well as the form's text
            // boxes.
            Field<ToolStripMenuItem>(form, "toolStripMenuAkkaunt").PerformClick();

            LoginForm loginForm = Field<LoginForm>(form, "loginForm");
            Assert.True(loginForm.Visible);
            Assert.Equal("", Field<TextBox>(loginForm, "textBoxLogin").Text);
            Assert.Equal("", Field<TextBox>(loginForm, "textBoxPassword").Text);
            Assert.Equal("", AI.GetRegValue("login"));
            Assert.Equal("", AI.GetRegValue("password"));
            Close(form);
        }

        [Fact]
        public void NewerVersionShowsUpdateMenu()
        {
            SaveState("", "");
            MainForm form = Open();
            ToolStripMenuItem menuUpdate = Field<ToolStripMenuItem>(form, "toolStripMenuUpdate");

            // Available becomes true once the version check finds the server's version newer than
            // the program's 1.0.0.0.
            Assert.True(Pump(() => menuUpdate.Available));
            Close(form);
        }

        [Fact]
        public void FailedUpdateDownloadIsNotOffered()
        {
            var lstShown = new List<string>();
            // closes each message box that the download shows, keeping its text
            var timerBoxes = new System.Windows.Forms.Timer { Interval = 100 };
            timerBoxes.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    lstShown.Add(Field<string>(box, "msgbox_text"));
                    box.Close();
                }
            };
            StubServer gone = StubServer.WithData("\"version\": \"2.0.0.0\"", "\"version\": \"3.0.0.0\"");
            WithHost(gone.strHost, () =>
            {
                SaveState("", "");
                MainForm form = Open();
                ToolStripMenuItem menuUpdate = Field<ToolStripMenuItem>(form, "toolStripMenuUpdate");
                Assert.True(Pump(() => menuUpdate.Available));
                // PathUpdate is where the download would be saved. Deleting it first makes its
                // absence afterwards meaningful.
                string strUpdate = Field<string>(form, "PathUpdate");
                File.Delete(strUpdate);
                // the server goes away before the user asks for the update
                gone.Dispose();
                timerBoxes.Start();

                menuUpdate.PerformClick();

                Assert.True(Pump(() => lstShown.Count > 0, 10));
                timerBoxes.Stop();
                Assert.Equal(new[] { "Failed to download the file" }, lstShown);
                // The failed download leaves no file behind that could be run as the update.
                Assert.False(File.Exists(strUpdate));
                Close(form);
            });
        }

        [Fact]
        public void SameVersionKeepsUpdateMenuHidden()
        {
            using (StubServer sameVersion = StubServer.WithData("\"version\": \"2.0.0.0\"", "\"version\": \"1.0.0.0\""))
            {
                WithHost(sameVersion.strHost, () =>
                {
                    SaveState("", "");
                    MainForm form = Open();
                    // Waits long enough for the version check to finish before checking that the
                    // menu stays hidden.
                    Pump(() => false, 3);
                    Assert.False(Field<ToolStripMenuItem>(form, "toolStripMenuUpdate").Available);
                    Close(form);
                });
            }
        }

        [Fact]
        public void LogWindowShowsLoggedLine()
        {
            // A unique line, so the log window must show this exact line and not an earlier one.
            string strLine = "probe " + Guid.NewGuid();
            Logger.Log.Info(strLine);

            using (LogInfo logInfo = new LogInfo())
                Assert.Contains("INFO " + strLine, Field<TextBox>(logInfo, "textBoxLog").Text);
        }

        [Fact]
        public void AboutShowsNameAndVersion()
        {
            using (About about = new About())
            {
                Assert.Equal(MainForm.Title, Field<Label>(about, "labelName").Text);
                Assert.Equal("Version 1.0.0.0", Field<Label>(about, "labelVersion").Text);
            }
        }
    }
}
