/*
 * Shows the user's broadcast stations as a vertical list of cards inside a user control. A reload,
 * started by the broadcast manager's event or a direct call to GetStationsList, goes through
 * VClient. The success callback checks every channel field, keeps a JSON copy of the response on
 * disk and downloads only the logos that differ from that copy. The shared counters count and
 * downloadCount, together with lstDownloads, decide when the awaited logos are in and CreateForms
 * can build the cards. A malformed response goes to the failure path, which resets that state and
 * starts the manager's reconnect timer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Timers;
using System.Windows.Forms;

namespace Broadcaster
{
    public class StationForm : UserControl
    {
        protected VClient vcTalnotra;
        protected BroadcastManager broadcastManager;
        /// <summary>
        /// Stations of the last accepted response, in response order. ImageStation holds each
        /// station's logo path at the same index, and CreateForms pairs the two arrays by that
        /// index.
        /// </summary>
        protected List<VZStation> lstStations;
        protected string[] ImageStation;
        /// <summary>
        /// Finished logo downloads of the current list, failures included; reset by CreateForms and
        /// by the failure path.
        /// </summary>
        protected int count = 0;
        /// <summary>
        /// How many downloads the current list waits for. 0 means none, so the cards are built at
        /// once; a positive value counts changed logos; -1 marks a load with no cached list, where
        /// the wait ends when count reaches the number of stations.
        /// </summary>
        protected int downloadCount = 0;
        // the logo downloads of the list being loaded; a completion of another one is not counted
        protected List<WebClient> lstDownloads = new List<WebClient>();

        /// <summary>
        /// Folder under the common application data folder that holds the StationList cache and the
        /// logo files; the constructor creates it if absent.
        /// </summary>
        protected string PathImageStation = "";
        string path_station = "\\VBroadcaster\\Station\\";

        /// <summary>
        /// Set to the most recently constructed instance.
        /// </summary>
        public static StationForm stationForm;

        private IContainer components = null;
        private Label labelStation;
        private Label labelStationsError;
        private Panel panelListStation;
        private Label labelInfo;

        public StationForm()
        {
            broadcastManager = new BroadcastManager(null);
            broadcastManager.GetStationsListChannel += (s, e) =>
            {
                // The manager's event may be raised off the UI thread, so the reload is queued
                // onto this control's thread with BeginInvoke.
                this.BeginInvoke(new MethodInvoker(() => { GetStationsList(); }));
            };
            lstStations = new List<VZStation>();

            PathImageStation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + path_station;
            if (!Directory.Exists(PathImageStation))
            {
                Directory.CreateDirectory(PathImageStation);
            }

            InitializeComponent();

            // Runs after InitializeComponent because the designer text of labelStation is the key
            // passed to the translator.
            labelStation.Text = _T.Get(labelStation.Text);
            vcTalnotra = new VClient(Broadcaster.Properties.Settings.Default.Protocol);

            broadcastManager.OnSetReconnectTextStation += (s, e) =>
            {
                this.BeginInvoke(new MethodInvoker(() => { ShowReconnectionTextStation(broadcastManager.strReconnectionText, broadcastManager.strTextError); }));
            };
            stationForm = this;

        }

        public void ShowReconnectionTextStation(string strText, string strError)
        {
            // Each label is shown only while it has text, so two empty strings hide both.
            labelInfo.Visible = strText != "";
            labelInfo.Text = strText;
            labelStationsError.Visible = strError != "";
            labelStationsError.Text = strError;
        }

        public bool StationSelected()
        {
            string sSelected = AI.GetRegValue("stationSelected");
            // Only the exact string "true" counts as selected; any other value gives false.
            if (sSelected != "true")
            {
                return false;
            }
            return true;
        }

        public void GetStationsList()
        {
            labelInfo.Text = _T.Get("Loading stations");
            // Without a stored login no request is sent, and the loading text stays on screen.
            if (AI.GetLogin() == "")
            {
                return;
            }

            Cursor.Current = Cursors.WaitCursor;
            // The result arrives through one of the two callbacks; the wait cursor set above is
            // not reset in this method.
            vcTalnotra.GetUserChannels(OnGetUserChannelsOK, OnGetUserChannelsFail);
        }

        public bool OnGetUserChannelsOK(string strResponse)
        {
            dynamic jsonResult;
            dynamic listStations = null;

            try
            {
                jsonResult = JsonConvert.DeserializeObject(strResponse);
            }
            catch
            {
                // Unparsable text and a response without a channels member both take the failure
                // path, and the cache file is not rewritten.
                OnGetUserChannelsFail("");
                return false;
            }
            if (jsonResult.channels == null)
            {
                OnGetUserChannelsFail("");
                return false;
            }
            if (File.Exists(PathImageStation + "StationList"))
            {
                // The cached list is the previous accepted response, read before it is overwritten
                // below so logos can be compared with it.
                listStations = JsonConvert.DeserializeObject(File.ReadAllText(PathImageStation + "StationList"));
            }

            lstStations.Clear();
            ImageStation = new string[((JArray)jsonResult.channels).Count];
            for (int i = 0; i < ((JArray)jsonResult.channels).Count; i++)
            {
                VZStation station = new VZStation();

                // Every channel must carry id, title, lang, listeners, logo_url, mark, online and
                // desc. The first null fails the whole list, even after downloads for earlier
                // channels have started; the failure path then stops counting those.
                if (jsonResult.channels[i].id != null)
                {
                    station.strID = jsonResult.channels[i].id;
                }
                else
                {
                    OnGetUserChannelsFail("");
                    return false;
                }
                if (jsonResult.channels[i].title != null)
                {
                    station.strTitle = jsonResult.channels[i].title;
                }
                else
                {
                    OnGetUserChannelsFail("");
                    return false;
                }
                if (jsonResult.channels[i].lang != null)
                {
                    station.strLang = jsonResult.channels[i].lang;
                }
                else
                {
                    OnGetUserChannelsFail("");
                    return false;
                }
                if (jsonResult.channels[i].listeners != null)
                {
                    station.nListeners = jsonResult.channels[i].listeners;
                }
                else
                {
                    OnGetUserChannelsFail("");
                    return false;
                }
                if (jsonResult.channels[i].logo_url != null)
                {
                    station.strLogoURL = jsonResult.channels[i].logo_url;
                    string[] strLogoUrlParts = station.strLogoURL.Split('/');

                    // The local logo file is named after the station and the last URL segment. A
                    // URL ending in logo.png is stored as PathImageStation plus "<id>_logo.png".
                    ImageStation[i] = PathImageStation + station.strID + "_" + strLogoUrlParts.Last<string>();

                    if (File.Exists(PathImageStation + "StationList"))
                    {
                        // Logos are compared with the cached list by position, not by station id.
                        // A missing cached entry, a changed logo_url at the same index or a logo
                        // file that is not there is downloaded again.
                        if (listStations == null || i >= ((JArray)listStations.channels).Count || jsonResult.channels[i].logo_url != listStations.channels[i].logo_url || !File.Exists(ImageStation[i]))
                        {
                            WebClient Client = new WebClient();
                            lstDownloads.Add(Client);
                            Client.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadFile);
                            Client.DownloadFileAsync(new Uri(station.strLogoURL), ImageStation[i], ImageStation[i]);
                            downloadCount++;                            
                        }
                    }
                    else
                    {
                        // No cache: every logo is fetched, and -1 keeps the downloadCount == count
                        // test in DownloadFile from firing, so the wait ends when count equals the
                        // station count.
                        downloadCount = -1;
                        WebClient Client = new WebClient();
                        lstDownloads.Add(Client);
                        Client.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadFile);
                        Client.DownloadFileAsync(new Uri(station.strLogoURL), ImageStation[i], ImageStation[i]);
                    }
                }
                else
                {
                    OnGetUserChannelsFail("");
                    return false;
                }
                if (jsonResult.channels[i].mark != null)
                {
                    station.strMark = jsonResult.channels[i].mark;
                }
                else
                {
                    OnGetUserChannelsFail("");
                    return false;
                }
                if (jsonResult.channels[i].online != null)
                {
                    station.bOnline = jsonResult.channels[i].online;
                }
                else
                {
                    OnGetUserChannelsFail("");
                    return false;
                }
                if (jsonResult.channels[i].desc != null)
                {
                    station.strDesc = jsonResult.channels[i].desc;
                }
                else
                {
                    OnGetUserChannelsFail("");
                    return false;
                }

                // Add the current station object into the list.
                lstStations.Add(station);
            }
            // The cache is written only after every channel passed the checks, so a rejected
            // response never replaces it.
            File.WriteAllText(PathImageStation + "StationList", jsonResult.ToString());
            labelInfo.Text = "";
            labelStationsError.Text = "";
            // With a cache and no changed logos nothing is awaited, so the cards are built now. An
            // empty channel list also lands here, because the -1 is only set inside the loop.
            if (downloadCount == 0)
            {
                CreateForms();
            }
            return true;
        }

        /// <summary>
        /// Completion handler of each logo download; the user state is the target file path.
        /// </summary>
        private void DownloadFile(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            // A failed download leaves no logo file (the card is built without it), and the next
            // load asks for it again.
            if (e.Error != null)
            {
                Logger.Log.Error("Error downloading logo " + e.UserState, e.Error);
                File.Delete((string)e.UserState);
            }
            // A download of a list that was rejected since is not counted.
            if (!lstDownloads.Remove((WebClient)sender))
            {
                return;
            }
            count++;
            // Example: three stations with a cache and one changed logo give downloadCount 1, so
            // the first counted completion builds the cards. With no cache downloadCount is -1,
            // and the third completion builds them because count reaches three.
            if (count == lstStations.Count || (downloadCount == count && downloadCount > 0))
            {
                CreateForms();
            }
        }

        private void CreateForms()
        {
            // Cards are added without removing earlier ones; DeleteForms removes them.
            for (int i = 0; i < lstStations.Count; i++)
            {
                ControlStation control = new ControlStation();
                control.pbStation.SizeMode = PictureBoxSizeMode.Zoom;
                // A copy of the logo, so the file is not held open and can be downloaded again.
                if (File.Exists(ImageStation[i]))
                {
                    using (Bitmap logo = new Bitmap(ImageStation[i]))
                    {
                        control.pbStation.Image = new Bitmap(logo);
                    }
                }

                control.labelNameStation.Text = lstStations[i].strTitle;
                control.labelDiscStation.Text = lstStations[i].strDesc;
                // DeleteForms finds cards by this name: Station1, Station2 and so on.
                control.Name = "Station" + (i + 1);
                control.Visible = true;
                // Each card after the first moves up one pixel per index so neighbouring borders
                // overlap: with a card height of 100 the tops are 0, 99 and 198. The height is
                // read from ControlStation.controlStation, not from the new card.
                control.Location = i == 0 ? new Point(0, ControlStation.controlStation.Size.Height * i) : new Point(0, ControlStation.controlStation.Size.Height * i - i);
                // The card is 17 pixels narrower than the panel, the same gap the resize handler
                // keeps (77 minus 60).
                control.Size = new Size(panelListStation.Size.Width - 17, control.Size.Height);
                panelListStation.Controls.Add(control);
            }
            // Resets the counters so the next list counts from zero.
            count = 0;
            downloadCount = 0;
            labelInfo.Text = "";
        }

        public void DeleteForms()
        {
            // Only names Station1 to StationN are removed, with N the current list size, so this
            // must run while lstStations still matches the cards shown. The parent must be a
            // MainForm or the cast below throws.
            for (int i = 0; i < lstStations.Count; i++)
            {
                foreach (Control form in panelListStation.Controls)
                {
                    if (form.Name == "Station" + (i + 1))
                    {
                        panelListStation.Controls.Remove(form);
                        form.Dispose();
                    }
                }
            }
            ((MainForm)this.Parent).ConnectListStation();
        }

        /// <summary>
        /// Failure path for the request and for any bad response; it returns true in every case and
        /// leaves cards already shown in place.
        /// </summary>
        public bool OnGetUserChannelsFail(string strResponse)
        {
            lstStations.Clear();
            // Downloads already started for this list are not counted, and the next load counts
            // from zero.
            lstDownloads.Clear();
            count = 0;
            downloadCount = 0;
            labelStationsError.Visible = true;
            labelStationsError.Show();
            // Clearing initChannel and starting the reconnect timer with the current timeout hand
            // the retry over to the broadcast manager.
            broadcastManager.initChannel = false;
            Logger.Log.Error("Error getting stations list");
            broadcastManager.StartReconnectTimer(broadcastManager.nCurReconnectTimeout);
            return true;
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            // Clears the broadcast flag and the stored credentials before the parent MainForm
            // shows the login form.
            AI.SetRegValue("BroadcastStarted", "false");
            AI.SetRegValue("login", "");
            AI.SetRegValue("password", "");
            AI.SetLoginAndPassword("", "");
            ((MainForm)this.Parent).ShowLoginForm(false);
        }

        private void StationForm_Resize(object sender, EventArgs e)
        {
            AutoScroll = false;
            // The layout changes only when MainForm.Change_Of_Size_Count is exactly 3, and the
            // increment stops it from running again at that value. A client area of 934 by 581
            // gives a panel of 874 by 472, the designer size, and cards 857 wide.
            if (MainForm.Change_Of_Size_Count == 3)
            {
                foreach (Control control in panelListStation.Controls)
                {
                    control.Size = new Size(this.ClientSize.Width - 77, control.Size.Height);
                }
                panelListStation.Size = new Size(this.ClientSize.Width - 60, this.ClientSize.Height - 109);
                MainForm.Change_Of_Size_Count++;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout; the panel at 30,79 sized 874 by 472 inside a 934 by 581 control leaves
        /// the same margins the resize handler reapplies.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelStation = new System.Windows.Forms.Label();
            this.panelListStation = new System.Windows.Forms.Panel();
            this.labelStationsError = new System.Windows.Forms.Label();
            this.labelInfo = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelStation
            // 
            this.labelStation.BackColor = System.Drawing.SystemColors.Control;
            this.labelStation.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelStation.Location = new System.Drawing.Point(30, 40);
            this.labelStation.Name = "labelStation";
            this.labelStation.Size = new System.Drawing.Size(344, 30);
            this.labelStation.TabIndex = 14;
            this.labelStation.Text = "Select a station to broadcast";
            // 
            // panelListStation
            // 
            this.panelListStation.AutoScroll = true;
            this.panelListStation.BackColor = System.Drawing.SystemColors.Control;
            this.panelListStation.Location = new System.Drawing.Point(30, 79);
            this.panelListStation.Margin = new System.Windows.Forms.Padding(30, 60, 30, 30);
            this.panelListStation.Name = "panelListStation";
            this.panelListStation.Size = new System.Drawing.Size(874, 472);
            this.panelListStation.TabIndex = 15;
            // 
            // labelStationsError
            // 
            this.labelStationsError.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelStationsError.BackColor = System.Drawing.SystemColors.Control;
            this.labelStationsError.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelStationsError.ForeColor = System.Drawing.Color.DarkRed;
            this.labelStationsError.Location = new System.Drawing.Point(634, 58);
            this.labelStationsError.Margin = new System.Windows.Forms.Padding(3, 0, 30, 0);
            this.labelStationsError.Name = "labelStationsError";
            this.labelStationsError.Size = new System.Drawing.Size(270, 15);
            this.labelStationsError.TabIndex = 16;
            this.labelStationsError.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.labelStationsError.Visible = false;
            // 
            // labelInfo
            // 
            this.labelInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.labelInfo.BackColor = System.Drawing.SystemColors.Control;
            this.labelInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelInfo.ForeColor = System.Drawing.Color.DarkRed;
            this.labelInfo.Location = new System.Drawing.Point(634, 40);
            this.labelInfo.Margin = new System.Windows.Forms.Padding(3, 0, 30, 0);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Size = new System.Drawing.Size(270, 15);
            this.labelInfo.TabIndex = 17;
            this.labelInfo.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // StationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelStationsError);
            this.Controls.Add(this.labelInfo);
            this.Controls.Add(this.labelStation);
            this.Controls.Add(this.panelListStation);
            this.Name = "StationForm";
            this.Size = new System.Drawing.Size(934, 581);
            this.Resize += new System.EventHandler(this.StationForm_Resize);
            this.ResumeLayout(false);

        }

    }
}
