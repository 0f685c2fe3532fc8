/*
 * Hosts the application's main window: one form that swaps between login, logging-in,
 * station-selection, broadcast and radio-list panels, sizes itself to the screen, and checks for
 * program updates. Menu handlers and startup logic call HideAll, show a single panel, and set
 * which menu items are visible for that screen. Update checking starts in the constructor through
 * VersionCheck, which asks the server through vcTalnotra and then arms an hourly timer whose ticks
 * are marshalled back to the UI thread to repeat the check. A server reply either offers an
 * installer already downloaded to PathUpdate or announces a new version; after a download
 * completes, UpdateMessage asks whether to run the installer and exit. Closing the window is
 * intercepted, so it either exits after disconnecting the station or only minimizes to the tray
 * icon.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

using System.Net;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Timers;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Broadcaster
{
    public class MainForm : System.Windows.Forms.Form
    {
        #region Константы и размеры формы
        /// <summary>
        /// Win32 values for the system-command message and its minimize command.
        /// </summary>
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_MINIMIZE = 0xF020;

        /// <summary>
        /// Logical size the form is scaled from, starting at 950x620 in the constructor;
        /// ResizeFormAndControls multiplies both by each new coefficient and stores the truncated
        /// result, and ResizeEnd measures the new size against them.
        /// </summary>
        int WidthForms;
        int HeightForms;

        /// <summary>
        /// Last scale factor applied by ResizeFormAndControls; MaxSizeMainForm sets it below 1 on
        /// narrow screens, so the MaximumSizeChanged that follows shrinks the form.
        /// </summary>
        public static double COEFF_CHANGE_OF_SIZE;
        public static int Change_Of_Size_Count; // В некоторых случаях событие MainForm_ResizeEnd вызывается дважды, в таких случаях это нужно обойти
        #endregion

        #region ControltalnotraWindow 
        /// <summary>
        /// MaxSizeMainForm compares the screen's width-to-height ratio with this value to decide
        /// whether the screen width or the screen height limits the maximum form size.
        /// </summary>
        private const double AspectRatio = 1.53225806;
        /// <summary>
        /// Соединение с Волнорезом
        /// </summary>
        protected VClient vcTalnotra;
        /// <summary>
        /// Filled from the server reply in OnGetVersionOK; while Version is empty no new version
        /// has been announced, and a balloon click does nothing.
        /// </summary>
        private string Version = "";
        private string LinkVersion = "";
        /// <summary>
        /// Relative location of the downloaded installer; the constructor roots it under the common
        /// application data folder to form PathUpdate, which every update step reads or writes.
        /// </summary>
        private string path_update = Path.Combine("VBroadcaster", "Update.exe");
        private string PathUpdate = "";
        /// <summary>
        /// Обработчик события проверки обновления
        /// </summary>
        protected EventHandler OnUpdate;
        /// <summary>
        /// Hourly timer created by StartUpdateProgramTimer; each start first stops and disposes the
        /// previous instance.
        /// </summary>
        public System.Timers.Timer UpdateProgramTimer { get; private set; }
        #endregion

        #region Update 
        /// <summary>
        /// Set while the install prompt is showing or after the user accepted it; UpdateMessage
        /// uses it to show one prompt at a time, and timer ticks skip the server check while it is
        /// set.
        /// </summary>
        private bool UpdateOK = false;
        /// <summary>
        /// An installer at PathUpdate whose version equals the running one means this instance is
        /// already the updated build, so the file is cleaned up; in every other case the server is
        /// asked. The hourly timer is (re)started on both paths.
        /// </summary>
        private void VersionCheck()
        {
            if (File.Exists(PathUpdate))
            {
                // Spaces are stripped from the file's ProductVersion before the exact string
                // comparison with the running version.
                string updateVersion = FileVersionInfo.GetVersionInfo(PathUpdate).ProductVersion.Replace(" ", String.Empty);
                if (this.ProductVersion == updateVersion)
                {
                    // обновились до новой версии и запустились, удаляем файл обновления через некоторое время
                    Task.Run(async () =>
                    {
                        // Runs on a pool thread without being awaited, so the constructor and the
                        // timer start do not wait the 10 seconds.
                        await Task.Delay(10 * 1000);
                        try 
                        {
                            File.Delete(PathUpdate);
                        }
                        catch (Exception ex)
                        {
                            // If the delete throws, the file stays and the next hourly
                            // VersionCheck takes this same branch and tries again.
                            Logger.Log.Warn("Can't delete file " + PathUpdate, ex);
                        }
                    });
                }
                else
                {
                    // запустим проверку на предмет необходимости обновления
                    vcTalnotra.CheckAppVersion(this.ProductVersion, OnGetVersionOK, OnGetVersionFail);
                };
            }
            else
            {
                // запустим проверку на предмет необходимости обновления
                vcTalnotra.CheckAppVersion(this.ProductVersion, OnGetVersionOK, OnGetVersionFail);
            };
            StartUpdateProgramTimer();
        }
        /// <summary>
        /// Failure callback for CheckAppVersion, also used for an unparseable reply; it changes
        /// nothing, so the menu stays as it is until the next timer tick.
        /// </summary>
        private bool OnGetVersionFail(string arg)
        {
            return false;
        }
        /// <summary>
        /// Success callback for CheckAppVersion. A result of "OK" carries link and version: an
        /// installer already on disk for that version is offered at once, a stale one is discarded,
        /// and otherwise the update menu item and a balloon tip announce the version.
        /// </summary>
        private bool OnGetVersionOK(string strVersion)
        {
            dynamic response = null;
            try
            {
                // Unparseable text goes to the failure callback and returns false; every other
                // outcome returns true.
                response = JsonConvert.DeserializeObject(strVersion);
            }
            catch
            {
                OnGetVersionFail("");
                return false;
            }
            // Any result other than "OK" means no update and hides the update menu item.
            if (response.result == "OK")
            {
                LinkVersion = response.link;
                Version = response.version;
                // A file here may come from an earlier download for a different version; only one
                // matching the announced version is offered directly.
                if (File.Exists(PathUpdate))
                {
                    string updateVersion = FileVersionInfo.GetVersionInfo(PathUpdate).ProductVersion.Replace(" ", String.Empty);
                    if (updateVersion == Version)
                    {
                        UpdateMessage();
                        return true;
                    }
                    else
                    {
                        // The stale installer is removed so a later click downloads the announced
                        // version instead of running the old file.
                        File.Delete(PathUpdate);
                        toolStripMenuUpdate.Visible = true;
                        // видимость меню "обновление программы"
                        Notification(60, _T.Get("An update is available"), _T.Get("A new version is available : ") + this.Version, "information"); // новая версия доступна
                        return true;
                    }
                };
                // No installer on disk: only the menu item and balloon appear, and the download
                // starts when the user clicks either of them.
                toolStripMenuUpdate.Visible = true;
                Notification(60, _T.Get("An update is available"), _T.Get("A new version is available : ") + this.Version, "information"); // новая версия доступна
                // видимость меню "обновление программы"
                return true;
            }
            else
            {
                toolStripMenuUpdate.Visible = false;
                // видимость меню "обновление программы"
            };
            return true;
        }
        
        /// <summary>
        /// Starts the installer download once a version has been announced; it does not check which
        /// balloon was clicked, so any balloon click after an announcement starts it.
        /// </summary>
        private void notifyIcon1_BalloonTipClicked(object sender, EventArgs e)
        {
            if (this.Version != "")
            {
                toolStripMenuUpdate.Visible = false; // делаем невидимым меню "обновление программы"
                WebClient myWebClient = new WebClient();
                try
                {
                    // new Uri throws on an empty or malformed LinkVersion; the catch reports it
                    // and deletes whatever is at PathUpdate, and File.Delete does not throw when
                    // no file exists.
                    myWebClient.DownloadFileAsync(new Uri(LinkVersion), PathUpdate);
                }
                catch
                {
                    MessageBox.Show(_T.Get("Failed to download the file"), _T.Get("Information"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    File.Delete(PathUpdate);
                };
                myWebClient.DownloadFileCompleted += OnSetupUpdate;
            };
        }
        /// <summary>
        /// Completion handler for both download paths: it disposes the client it receives as sender
        /// and, on success, hands over to UpdateMessage to offer the install.
        /// </summary>
        public void OnSetupUpdate(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            // a download that failed is not offered for install
            if (e.Error != null || e.Cancelled)
            {
                Logger.Log.Error("Update download failed", e.Error);
                MessageBox.Show(_T.Get("Failed to download the file"), _T.Get("Information"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // The partial file is removed so the File.Exists(PathUpdate) checks elsewhere do
                // not mistake it for a finished installer.
                File.Delete(PathUpdate);
                return;
            }
            UpdateMessage();
        }
        /// <summary>
        /// Accepting starts PathUpdate as a process and exits without the close confirmation;
        /// declining shows the menu item again, restarts the hourly timer and clears UpdateOK so a
        /// later check can prompt again.
        /// </summary>
        public void UpdateMessage()
        {
            // предлагаем установить нвоую версию
            if (!UpdateOK)
            {
                // Set before the modal dialog, so a timer tick or a second download completion
                // that arrives while it is open does not open another prompt.
                UpdateOK = true;
                var result = MessageBox.Show(_T.Get("An update is available, install"), _T.Get("Information"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    toolStripMenuUpdate.Visible = false; // делаем невидимым меню "обновление программы"
                                                       // запустить обновление и закрыть всё
                    Process.Start(PathUpdate);
                    // The "no" argument skips the confirmation in CloseProgramm; UpdateOK stays
                    // true, so no further check runs before exit.
                    CloseProgramm("no");
                }
                else
                {
                    toolStripMenuUpdate.Visible = true; // делаем видимым меню "обновление программы"
                    StartUpdateProgramTimer();
                    UpdateOK = false;
                }
            }
        }
        /// <summary>
        /// Replaces any running timer with one firing every 3600000 ms; with no SynchronizingObject
        /// set, Elapsed is raised on a thread-pool thread.
        /// </summary>
        private void StartUpdateProgramTimer()
        {
            if (UpdateProgramTimer != null)
                StopUpdateProgramTimer();
            UpdateProgramTimer = new System.Timers.Timer(3600000); // каждый час (60 * 60 * 1000 = 3600000 мс)
            UpdateProgramTimer.Elapsed += OnUpdateProgramTimer;
            UpdateProgramTimer.Enabled = true;
        }
        private void StopUpdateProgramTimer()
        {
            UpdateProgramTimer.Stop();
            UpdateProgramTimer.Dispose();
        }
        /// <summary>
        /// Runs off the UI thread; the OnUpdate handler set in the constructor moves the actual
        /// check back through BeginInvoke.
        /// </summary>
        private void OnUpdateProgramTimer(Object source, ElapsedEventArgs e)
        {
            if (!UpdateOK)
            {
                OnUpdate?.Invoke(this, new EventArgs());
            };
        }

        /// <summary>
        /// Offers an installer that is already on disk; otherwise downloads it from LinkVersion
        /// first, ending in the same OnSetupUpdate path as a balloon click.
        /// </summary>
        private void toolStripMenuUpdate_Click(object sender, EventArgs e)
        {
            if (File.Exists(PathUpdate))
            {
                UpdateMessage();
            }
            else
            {
                WebClient myWebClient = new WebClient();
                try
                {
                    myWebClient.DownloadFileAsync(new Uri(LinkVersion), PathUpdate);
                }
                catch
                {
                    MessageBox.Show(_T.Get("Failed to download the file"), _T.Get("Information"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    File.Delete(PathUpdate);
                };
                myWebClient.DownloadFileCompleted += OnSetupUpdate;
            };
        }
        #endregion

        /// <summary>
        /// Order matters: PathUpdate must be set before VersionCheck reads it, the child controls
        /// must exist before MaxSizeMainForm and the login branch use them, and vcTalnotra must be
        /// created before VersionCheck calls it.
        /// </summary>
        public MainForm()
        {
            // the installer is started by its path, so it takes the platform's separator
            PathUpdate = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), path_update);
            // Creates the VBroadcaster folder so the download has somewhere to write; it does
            // nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(PathUpdate));
            // BeginInvoke runs the timer-driven check on the UI thread, like the constructor's
            // first call. The timer is stopped first, and VersionCheck then creates a fresh one.
            OnUpdate += (s, e) =>
            {
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    this.StopUpdateProgramTimer();
                    this.VersionCheck();
                }));
            };
            // Base design size; the ratios in MaxSizeMainForm and every later resize are computed
            // from these two values.
            WidthForms = 950;
            HeightForms = 620;
            COEFF_CHANGE_OF_SIZE = 1;

            InitializeComponent();
            InitializeText();

            // When this changes MaximumSize, the MaximumSizeChanged handler resizes the form and
            // its panels by COEFF_CHANGE_OF_SIZE.
            MaxSizeMainForm();

            // If CanLogIn allows it, the logging-in panel is shown while LogIn runs for the
            // selected station; otherwise the login panel appears without an error.
            if (loggingIn.CanLogIn())
            {
                ShowLoggingIn();
                loggingIn.LogIn(stationForm.StationSelected());
            }
            else
            {
                ShowLoginForm(false);
            };
            
            vcTalnotra = new VClient(Broadcaster.Properties.Settings.Default.Protocol);
            VersionCheck();
        }

        /// <summary>
        /// Chosen once, at type initialization, by whether AI.GetLang() returns "RUSSIAN".
        /// </summary>
        internal static string Title = AI.GetLang() == "RUSSIAN" ? "Волнорез - Транслятор" : "Talnotra - Broadcaster";
        string Title_radio = AI.GetLang() == "RUSSIAN" ? "Волнорез" : "Talnotra";
        /// <summary>
        /// Replaces each menu text with the result of _T.Get on the designer text. The loop reaches
        /// only top-level items, so the items under the Broadcaster drop-down are set one by one
        /// below.
        /// </summary>
        protected void InitializeText()
        {
            this.Text = Title;
            for (int i = 0; i < menuMain.Items.Count; i++)
                menuMain.Items[i].Text = _T.Get(menuMain.Items[i].Text);
            toolStripMenuAkkaunt.Text = _T.Get(toolStripMenuAkkaunt.Text);
            toolStripMenuStation.Text = _T.Get(toolStripMenuStation.Text);
            toolStripMenuUpdate.Text = _T.Get(toolStripMenuUpdate.Text);
            toolStripMenuLog.Text = _T.Get(toolStripMenuLog.Text);
            toolStripMenuClose.Text = _T.Get(toolStripMenuClose.Text);
            ToolStripMenuItemPlayRadio.Text = _T.Get(ToolStripMenuItemPlayRadio.Text);
        }
        /// <summary>
        /// Every Show method calls this first so only one panel is visible; resetting Location to
        /// (0,0) overrides the differing designer offsets, so the next panel starts at the top-left
        /// corner.
        /// </summary>
        protected void HideAll()
        {
            bcForm.Hide();
            bcForm.Location = new Point(0, 0);
            loginForm.Hide();
            loginForm.Location = new Point(0, 0);
            loggingIn.Hide();
            loggingIn.Location = new Point(0, 0);
            stationForm.Hide();
            stationForm.Location = new Point(0, 0);
            listRadio.Hide();
            listRadio.Location = new Point(0, 0);
        }

        public void ShowListRadio()
        {
            HideAll();
            listRadio.GetListRadio();
            ToolStripMenuItemPlayRadio.Visible = false;
            ExitToolStripMenuItem.Visible = true;
            this.Text = Title_radio;
            listRadio.Show();
        }

        /// <summary>
        /// Shows the broadcast panel with the station name refreshed and the broadcast panel
        /// disabled; the station and radio menu items become available.
        /// </summary>
        public void ShowBroadcastForm(bool bReload = false)
        {
            HideAll();
            ToolStripMenuItemPlayRadio.Visible = true;
            toolStripMenuStation.Visible = true;
            bcForm.NameStation();
            bcForm.SetEnabledPanelBroadcast(false);
            bcForm.Show();
        }

        /// <summary>
        /// Reinitializes the broadcast panel before showing it, so InitBroadcast runs on every
        /// connection.
        /// </summary>
        public void ConnectListStation()
        {
            bcForm.Refresh();
            bcForm.InitBroadcast();
            ShowBroadcastForm(false);
        }

        /// <summary>
        /// Errors from an earlier attempt are hidden, and one is shown again only when
        /// bShowLoginError is true; the station, radio and account menu items are hidden.
        /// </summary>
        public void ShowLoginForm(bool bShowLoginError = false)
        {
            HideAll();
            loginForm.Show();
            loginForm.HideErrors();
            toolStripMenuStation.Visible = false;
            ToolStripMenuItemPlayRadio.Visible = false;
            toolStripMenuAkkaunt.Visible = false;
            if (bShowLoginError)
            {
                loginForm.ShowLoginError();
            }
        }

        /// <summary>
        /// Reloads the station list each time; the station item is hidden while the account and
        /// radio items stay available.
        /// </summary>
        public void ShowStationForm(bool bShowStationError = false)
        {
            HideAll();
            stationForm.GetStationsList();
            ToolStripMenuItemPlayRadio.Visible = true;
            toolStripMenuAkkaunt.Visible = true;
            toolStripMenuStation.Visible = false;
            stationForm.Show();
        }

        public void ShowLoggingIn()
        {
            HideAll();
            ToolStripMenuItemPlayRadio.Visible = true;
            loggingIn.Show();
        }

        public void ClearLoginForm()
        {
            loginForm.Clear();
        }

        /// <summary>
        /// A close not coming from Application.Exit is cancelled and routed to CloseProgramm, which
        /// asks first; Application.Exit raises this event again with ApplicationExitCall, and that
        /// pass is let through.
        /// </summary>
        private async void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.ApplicationExitCall)
            {
                e.Cancel = true;
                CloseProgramm();
            }
        }
        /// <summary>
        /// Any argument other than "yes" exits without asking. Before exit the tray icon is hidden,
        /// and the station is disconnected if the broadcast panel returns a manager.
        /// </summary>
        private void CloseProgramm(string myCh = "yes")
        {
            if (myCh == "yes")
            {
                DialogResult result = MessageBox.Show(_T.Get("Close Program?"), _T.Get("Information"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    notifyIcon1.Visible = false;
                    BroadcastManager bcStation = bcForm.GetBroadcastManager();
                    if (bcStation != null)
                        bcStation.DisconnectStation(true);
                    Application.Exit();
                }
                else
                {
                    // Declining hides the window to the tray instead of closing;
                    // notifyIcon1_MouseDown restores it.
                    WindowState = FormWindowState.Minimized;
                    ShowInTaskbar = false;
                }
            }
            else
            {
                notifyIcon1.Visible = false;
                BroadcastManager bcStation = bcForm.GetBroadcastManager();
                if (bcStation != null)
                    bcStation.DisconnectStation(true);
                Application.Exit();
            };
        }

        /// <summary>
        /// Only ErrorType "information" gets the info icon; any other value, null included, shows
        /// the error icon.
        /// </summary>
        public void Notification(int timeout, string textName, string textErrorMessege, string ErrorType)
        {
            if (ErrorType == "information")
            {
                notifyIcon1.ShowBalloonTip(timeout, textName, textErrorMessege, ToolTipIcon.Info);
            }
            else
            {
                notifyIcon1.ShowBalloonTip(timeout, textName, textErrorMessege, ToolTipIcon.Error);
            }
        }

        /// <summary>
        /// Multiplies the stored size by the coefficient, truncating, then applies it and stretches
        /// the login, logging-in, broadcast and station panels to the new client area. Example:
        /// 950x620 with size 1.1 becomes 1045x682.
        /// </summary>
        private void ResizeFormAndControls(double size, object sender, EventArgs e)
        {
            COEFF_CHANGE_OF_SIZE = size;

            WidthForms = (int)(WidthForms * COEFF_CHANGE_OF_SIZE);
            HeightForms = (int)(HeightForms * COEFF_CHANGE_OF_SIZE);

            // MinimumSize and MaximumSize still clamp this, so the actual size can differ from the
            // stored values.
            this.Size = new Size(WidthForms, HeightForms);

            UpdateSize(loginForm);
            UpdateSize(loggingIn);
            UpdateSize(bcForm);
            UpdateSize(stationForm);
        }
        public void UpdateSize(Control ctrl)
        {
            ctrl.Size = new Size(ClientSize.Width, ClientSize.Height);
        }

        /// <summary>
        /// The coefficient comes from the dimension that changed: width if it differs from
        /// WidthForms, otherwise height. A width dragged from 950 to 1045 gives 1.1; if the size
        /// still matches the stored values, the coefficient is 1 and the size is reapplied
        /// unchanged.
        /// </summary>
        private void MainForm_ResizeEnd(object sender, EventArgs e)
        {
            Change_Of_Size_Count = 0;
            double coeff = this.Size.Width != WidthForms ?
                           (double)this.Width / WidthForms :
                           (double)this.Height / HeightForms;

            ResizeFormAndControls(coeff, sender, e);
        }

        /// <summary>
        /// Fits the maximum size to the primary screen in the base proportions. At 800 wide or less
        /// the form is locked to MinimumSize with coefficient 800/950, about 0.84. A 1024x768
        /// screen (ratio 1.33) is width-bound: 1024x668. A 1366x768 screen is height-bound:
        /// 768/620*950 gives 1176x768. A bound not below the current maximum leaves it unchanged.
        /// </summary>
        private void MaxSizeMainForm()
        {
            Size sz = Screen.PrimaryScreen.Bounds.Size;
            if (sz.Width <= 800)
            {
                COEFF_CHANGE_OF_SIZE = (double)this.MinimumSize.Width / WidthForms;
                this.MaximumSize = new Size(this.MinimumSize.Width, this.MinimumSize.Height);
            }
            else if ((double)sz.Width / sz.Height < AspectRatio)
            {
                if (sz.Width < this.MaximumSize.Width)
                {
                    this.MaximumSize = new Size(sz.Width, (int)((double)sz.Width / WidthForms * HeightForms));
                }
            }
            else
            {
                if (sz.Height < this.MaximumSize.Height)
                {
                    this.MaximumSize = new Size((int)((double)sz.Height / HeightForms * WidthForms), sz.Height);
                }
            }
        }

        /// <summary>
        /// Reapplies the current coefficient whenever MaximumSize changes, as MaxSizeMainForm does
        /// at startup.
        /// </summary>
        private void MainForm_MaximumSizeChanged(object sender, System.EventArgs e)
        {
            ResizeFormAndControls(COEFF_CHANGE_OF_SIZE, sender, e);
        }

        /// <summary>
        /// Any mouse button on the tray icon restores a window minimized by CloseProgramm, or
        /// brings an open one to the front.
        /// </summary>
        private void notifyIcon1_MouseDown(object sender, MouseEventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                this.Show();
                WindowState = FormWindowState.Normal;
                ShowInTaskbar = true;
            }
            else
            {
                Activate();
            }
        }
        /// <summary>
        /// Before the station list is shown, the start button text and the stored BroadcastStarted
        /// and stationSelected flags are reset and the station is disconnected.
        /// </summary>
        private void toolStripMenuStation_Click(object sender, EventArgs e)
        {
            bcForm.btnStart.Text = _T.Get("Start");
            AI.SetRegValue("BroadcastStarted", "false");
            AI.SetRegValue("stationSelected", "false");
            bcForm.DisconnectStation(true);
            this.ClearLoginForm();
            ShowStationForm();
        }
        /// <summary>
        /// Keeps a single log window: a closed form is disposed, so IsDisposed tells when a new one
        /// must be created.
        /// </summary>
        private void toolStripMenuLog_Click(object sender, EventArgs e)
        {
            if (LogForm == null || LogForm.IsDisposed)
            {
                LogForm = new LogInfo();
                LogForm.Show();
            }
            else
            {
                LogForm.Activate();
            };
        }

        LogInfo LogForm;
        About AboutForm;

        private void toolStripMenuClose_Click(object sender, EventArgs e)
        {
            CloseProgramm();
        }
        /// <summary>
        /// Disconnects only when stationSelected is "true", then clears the stored login, password
        /// and broadcast flag before showing the login panel.
        /// </summary>
        private void toolStripMenuAkkaunt_Click(object sender, EventArgs e)
        {
            if (AI.GetRegValue("stationSelected") == "true")
            {
                bcForm.btnStart.Text = _T.Get("Start");
                bcForm.DisconnectStation(true);
                AI.SetRegValue("stationSelected", "false");
            }

            AI.SetRegValue("BroadcastStarted", "false");
            AI.SetRegValue("login", "");
            AI.SetRegValue("password", "");
            AI.SetLoginAndPassword("", "");

            ClearLoginForm();
            ShowLoginForm();
        }

        /// <summary>
        /// Same single-window pattern as the log; any exception while creating or showing the
        /// window is logged as fatal instead of propagating.
        /// </summary>
        private void toolStripMenuAbout_Click(object sender, EventArgs e)
        {
            try
            {
                if (AboutForm == null || AboutForm.IsDisposed)
                {
                    AboutForm = new About();
                    AboutForm.Show();
                }
                else
                {
                    AboutForm.Activate();
                };
            }
            catch (Exception ex)
            {
                Logger.Log.Fatal(ex);
            };
        }

        /// <summary>
        /// Ends the broadcaster session completely, like a station change and a logout together:
        /// flags and credentials are cleared and the station disconnected before the radio list is
        /// shown.
        /// </summary>
        private void ToolStripMenuItemPlayRadio_Click(object sender, EventArgs e)
        {
            bcForm.btnStart.Text = _T.Get("Start");
            AI.SetRegValue("BroadcastStarted", "false");
            AI.SetRegValue("stationSelected", "false");
            AI.SetRegValue("login", "");
            AI.SetRegValue("password", "");
            AI.SetLoginAndPassword("", "");
            bcForm.DisconnectStation(true);
            this.ClearLoginForm();

            toolStripMenuStation.Visible = false;

            ShowListRadio();
        }
        /// <summary>
        /// Leaves the radio list for the login panel, restoring the broadcaster title and menu
        /// items after DeleteFormsRadio runs on the list.
        /// </summary>
        private void ExitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Text = Title;
            listRadio.DeleteFormsRadio();
            ToolStripMenuItemPlayRadio.Visible = true;
            ExitToolStripMenuItem.Visible = false;
            ShowLoginForm();
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Owns the components created with it, such as notifyIcon1, so Dispose releases them
        /// together with the form.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private BroadcastForm bcForm;
        private LoginForm loginForm;
        private LoggingIn loggingIn;
        private StationForm stationForm;
        private ControlStation controlStation;
        private ListRadio listRadio;
        private RadioStation radioControl;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.MenuStrip menuMain;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuBroadcaster;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuAkkaunt;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuStation;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuLog;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuClose;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuAbout;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuUpdate;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemPlayRadio;
        private System.Windows.Forms.ToolStripMenuItem ExitToolStripMenuItem;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The resize, maximum-size and closing handlers are attached only after MaximumSize and
        /// MinimumSize are set here, so these first values do not trigger ResizeFormAndControls.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.menuMain = new System.Windows.Forms.MenuStrip();
            this.ExitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuBroadcaster = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuAkkaunt = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuStation = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuLog = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuClose = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuUpdate = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripMenuItemPlayRadio = new System.Windows.Forms.ToolStripMenuItem();
            this.loggingIn = new LoggingIn();
            this.loginForm = new LoginForm();
            this.bcForm = new BroadcastForm();
            this.stationForm = new StationForm();
            this.listRadio = new ListRadio();
            this.radioControl = new RadioStation();
            this.controlStation = new ControlStation();
            this.menuMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "Broadcaster";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.BalloonTipClicked += new System.EventHandler(this.notifyIcon1_BalloonTipClicked);
            this.notifyIcon1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDown);
            // 
            // menuMain
            // 
            this.menuMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ExitToolStripMenuItem,
            this.toolStripMenuBroadcaster,
            this.toolStripMenuAbout,
            this.toolStripMenuUpdate,
            this.ToolStripMenuItemPlayRadio});
            this.menuMain.Location = new System.Drawing.Point(0, 0);
            this.menuMain.Name = "menuMain";
            this.menuMain.Size = new System.Drawing.Size(934, 24);
            this.menuMain.TabIndex = 4;
            this.menuMain.Text = "menuStrip1";
            // 
            // ExitToolStripMenuItem
            // 
            this.ExitToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("ExitToolStripMenuItem.Image")));
            this.ExitToolStripMenuItem.Name = "ExitToolStripMenuItem";
            this.ExitToolStripMenuItem.Size = new System.Drawing.Size(86, 20);
            this.ExitToolStripMenuItem.Text = "Backward";
            this.ExitToolStripMenuItem.Visible = false;
            this.ExitToolStripMenuItem.Click += new System.EventHandler(this.ExitToolStripMenuItem_Click);
            // 
            // toolStripMenuBroadcaster
            // 
            this.toolStripMenuBroadcaster.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuAkkaunt,
            this.toolStripMenuStation,
            this.toolStripMenuLog,
            this.toolStripMenuClose});
            this.toolStripMenuBroadcaster.Name = "toolStripMenuBroadcaster";
            this.toolStripMenuBroadcaster.Size = new System.Drawing.Size(81, 20);
            this.toolStripMenuBroadcaster.Text = "Broadcaster";
            // 
            // toolStripMenuAkkaunt
            // 
            this.toolStripMenuAkkaunt.Name = "toolStripMenuAkkaunt";
            this.toolStripMenuAkkaunt.Size = new System.Drawing.Size(160, 22);
            this.toolStripMenuAkkaunt.Text = "Replase account";
            this.toolStripMenuAkkaunt.Click += new System.EventHandler(this.toolStripMenuAkkaunt_Click);
            // 
            // toolStripMenuStation
            // 
            this.toolStripMenuStation.Name = "toolStripMenuStation";
            this.toolStripMenuStation.Size = new System.Drawing.Size(160, 22);
            this.toolStripMenuStation.Text = "Replase station";
            this.toolStripMenuStation.Click += new System.EventHandler(this.toolStripMenuStation_Click);
            // 
            // toolStripMenuLog
            // 
            this.toolStripMenuLog.Name = "toolStripMenuLog";
            this.toolStripMenuLog.Size = new System.Drawing.Size(160, 22);
            this.toolStripMenuLog.Text = "Open Log";
            this.toolStripMenuLog.Click += new System.EventHandler(this.toolStripMenuLog_Click);
            // 
            // toolStripMenuClose
            // 
            this.toolStripMenuClose.Name = "toolStripMenuClose";
            this.toolStripMenuClose.Size = new System.Drawing.Size(160, 22);
            this.toolStripMenuClose.Text = "Close program";
            this.toolStripMenuClose.Click += new System.EventHandler(this.toolStripMenuClose_Click);
            // 
            // toolStripMenuAbout
            // 
            this.toolStripMenuAbout.Name = "toolStripMenuAbout";
            this.toolStripMenuAbout.Size = new System.Drawing.Size(121, 20);
            this.toolStripMenuAbout.Text = "About the program";
            this.toolStripMenuAbout.Click += new System.EventHandler(this.toolStripMenuAbout_Click);
            // 
            // toolStripMenuUpdate
            // 
            this.toolStripMenuUpdate.Name = "toolStripMenuUpdate";
            this.toolStripMenuUpdate.Size = new System.Drawing.Size(126, 20);
            this.toolStripMenuUpdate.Text = "Update the program";
            this.toolStripMenuUpdate.Visible = false;
            this.toolStripMenuUpdate.Click += new System.EventHandler(this.toolStripMenuUpdate_Click);
            // 
            // ToolStripMenuItemPlayRadio
            // 
            this.ToolStripMenuItemPlayRadio.Name = "ToolStripMenuItemPlayRadio";
            this.ToolStripMenuItemPlayRadio.Size = new System.Drawing.Size(94, 20);
            this.ToolStripMenuItemPlayRadio.Text = "Listen to radio";
            this.ToolStripMenuItemPlayRadio.Visible = false;
            this.ToolStripMenuItemPlayRadio.Click += new System.EventHandler(this.ToolStripMenuItemPlayRadio_Click);
            // 
            // loggingIn
            // 
            this.loggingIn.Location = new System.Drawing.Point(451, 12);
            this.loggingIn.Name = "loggingIn";
            this.loggingIn.Size = new System.Drawing.Size(934, 581);
            this.loggingIn.TabIndex = 2;
            this.loggingIn.Visible = false;
            // 
            // loginForm
            // 
            this.loginForm.BackColor = System.Drawing.SystemColors.Control;
            this.loginForm.Location = new System.Drawing.Point(137, 12);
            this.loginForm.Name = "loginForm";
            this.loginForm.Size = new System.Drawing.Size(934, 581);
            this.loginForm.TabIndex = 1;
            // 
            // bcForm
            // 
            this.bcForm.AutoSize = true;
            this.bcForm.Location = new System.Drawing.Point(13, 13);
            this.bcForm.Name = "bcForm";
            this.bcForm.Size = new System.Drawing.Size(934, 581);
            this.bcForm.TabIndex = 0;
            // 
            // stationForm
            // 
            this.stationForm.AutoScroll = true;
            this.stationForm.Location = new System.Drawing.Point(13, 13);
            this.stationForm.Name = "stationForm";
            this.stationForm.Size = new System.Drawing.Size(934, 581);
            this.stationForm.TabIndex = 0;
            // 
            // listRadio
            // 
            this.listRadio.Location = new System.Drawing.Point(0, 0);
            this.listRadio.Name = "listRadio";
            this.listRadio.Size = new System.Drawing.Size(934, 581);
            this.listRadio.TabIndex = 5;
            // 
            // radioControl
            // 
            this.radioControl.BackColor = System.Drawing.SystemColors.Control;
            this.radioControl.Location = new System.Drawing.Point(0, 0);
            this.radioControl.Name = "radioControl";
            this.radioControl.Size = new System.Drawing.Size(120, 90);
            this.radioControl.TabIndex = 6;
            this.radioControl.Visible = false;
            // 
            // controlStation
            // 
            this.controlStation.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.controlStation.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.controlStation.Location = new System.Drawing.Point(0, 0);
            this.controlStation.Margin = new System.Windows.Forms.Padding(0);
            this.controlStation.Name = "controlStation";
            this.controlStation.Size = new System.Drawing.Size(857, 188);
            this.controlStation.TabIndex = 3;
            this.controlStation.Visible = false;
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(934, 581);
            this.Controls.Add(this.menuMain);
            this.Controls.Add(this.loggingIn);
            this.Controls.Add(this.loginForm);
            this.Controls.Add(this.listRadio);
            this.Controls.Add(this.radioControl);
            this.Controls.Add(this.bcForm);
            this.Controls.Add(this.stationForm);
            this.Controls.Add(this.controlStation);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuMain;
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(1200, 783);
            this.MinimumSize = new System.Drawing.Size(800, 522);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Broadcaster";
            this.MaximumSizeChanged += new System.EventHandler(this.MainForm_MaximumSizeChanged);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.ResizeEnd += new System.EventHandler(this.MainForm_ResizeEnd);
            this.menuMain.ResumeLayout(false);
            this.menuMain.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
