/*
 * Loads up to nRadioCount public channels through VClient and shows each as a RadioStation tile in
 * a flow panel. It plays a chosen channel through RadioManager after fetching its stream URL. Any
 * playback is stopped before a new one starts, and the id and name of the current station are kept
 * so ReStart can repeat the request. RadioManager events update the status and track labels
 * through BeginInvoke. The static radioList holds the most recently constructed instance.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Broadcaster
{
    /* публичные станции плитками и проигрывание выбранной */
    public class ListRadio : UserControl
    {
        protected const int nRadioCount = 100;

        /// <summary>
        /// Assigned at the end of the constructor, so it refers to the last ListRadio created.
        /// </summary>
        public static ListRadio radioList;

        protected VClient vcTalnotra;
        protected RadioManager radioManager;
        protected string strRadioID = "";
        protected string strRadioName = "";

        private System.ComponentModel.IContainer components = null;
        private Label labelTitle;
        private Label labelNameRadio;
        private Label labelTrack;
        private Label labelStatus;
        private FlowLayoutPanel panelListRadio;

        public ListRadio()
        {
            InitializeComponent();

            labelTitle.Text = _T.Get(labelTitle.Text);
            vcTalnotra = new VClient(Broadcaster.Properties.Settings.Default.Protocol);
            radioManager = new RadioManager(this);
            // события RadioManager приходят не из потока UI
            radioManager.OnLoadProcess += (s, e) => ShowStatus("Loading...");
            radioManager.OffLoadProcess += (s, e) => ShowStatus("");
            radioManager.OnTextLimited += (s, e) => ShowStatus("Listening to this station is limited");
            radioManager.OfflineStation += (s, e) => ShowStatus("The station is offline");
            radioManager.OnTrack += (s, e) =>
            {
                this.BeginInvoke(new MethodInvoker(() => { labelTrack.Text = radioManager.StrTrack; }));
            };
            radioList = this;
        }

        /// <summary>
        /// Every status text passes through _T.Get and is set via BeginInvoke, so the event
        /// handlers above can call it.
        /// </summary>
        private void ShowStatus(string strStatus)
        {
            this.BeginInvoke(new MethodInvoker(() => { labelStatus.Text = _T.Get(strStatus); }));
        }

        public void GetListRadio()
        {
            labelStatus.Text = _T.Get("Loading...");
            vcTalnotra.GetListRadio(0, 0, nRadioCount, OnGetListRadioOK, OnGetListRadioFail);
        }

        private bool OnGetListRadioOK(string strResponse)
        {
            dynamic jsonResult = JsonConvert.DeserializeObject(strResponse);
            // A reply without channels is treated as a failure before RemoveTiles runs, so the
            // previous tiles stay in place.
            if (jsonResult.channels == null)
                return OnGetListRadioFail("Wrong answer from server");
            // Old tiles are removed first, so repeated loads do not add duplicates.
            RemoveTiles();
            foreach (dynamic channel in jsonResult.channels)
            {
                RadioStation radio = new RadioStation();
                radio.idRadio.Text = channel.id;
                // The channel id is kept in a hidden label of the tile.
                radio.idRadio.Visible = false;
                radio.NameRadio.Text = channel.title;
                radio.ImageRadio.SizeMode = PictureBoxSizeMode.Zoom;
                // The logo is fetched asynchronously and only when logo_url is present, so tiles
                // appear before their images.
                if (channel.logo_url != null)
                    radio.ImageRadio.LoadAsync((string)channel.logo_url);
                panelListRadio.Controls.Add(radio);
            }
            labelStatus.Text = "";
            return true;
        }

        private bool OnGetListRadioFail(string strError)
        {
            Logger.Log.Error("Error getting radio list: " + strError);
            labelStatus.Text = _T.Get(strError);
            return true;
        }

        /* нажатие на плитку: параметры станции и проигрывание её потока */
        public void StartPlayBackRadio(string id, string name)
        {
            // Both stops run before the new request, so the previous stream is ended before
            // another starts.
            radioManager.StopRePlay();
            radioManager.StopMp3FromUrl();
            strRadioID = id;
            strRadioName = name;
            labelNameRadio.Text = name;
            labelTrack.Text = "";
            labelStatus.Text = _T.Get("Loading...");
            vcTalnotra.GetChannelParams(id, (strResponse) =>
            {
                dynamic channel = JsonConvert.DeserializeObject(strResponse);
                Play((string)channel.url);
                return true;
            }, (strError) =>
            {
                labelStatus.Text = _T.Get(strError);
                return true;
            });
        }

        private async void Play(string strUrl)
        {
            string strError = await radioManager.StartPlay(strUrl);
            // The error from StartPlay is shown as returned, without _T.Get.
            if (strError != "")
                labelStatus.Text = strError;
        }

        /* поток оборвался: играем ту же станцию снова */
        public void ReStart()
        {
            // Posted through BeginInvoke so it can be called off the UI thread; it repeats the
            // whole request with the stored id and name.
            this.BeginInvoke(new MethodInvoker(() => { StartPlayBackRadio(strRadioID, strRadioName); }));
        }

        public void DeleteFormsRadio()
        {
            radioManager.StopRePlay();
            radioManager.StopMp3FromUrl();
            RemoveTiles();
            labelNameRadio.Text = "";
            labelTrack.Text = "";
            labelStatus.Text = "";
        }

        private void RemoveTiles()
        {
            // Disposing a control removes it from its parent's Controls, so the count drops by one
            // on each pass and index 0 is always the next tile.
            while (panelListRadio.Controls.Count > 0)
                panelListRadio.Controls[0].Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labelTitle = new System.Windows.Forms.Label();
            this.labelNameRadio = new System.Windows.Forms.Label();
            this.labelTrack = new System.Windows.Forms.Label();
            this.labelStatus = new System.Windows.Forms.Label();
            this.panelListRadio = new System.Windows.Forms.FlowLayoutPanel();
            this.SuspendLayout();
            // 
            // labelTitle
            // 
            this.labelTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelTitle.Location = new System.Drawing.Point(30, 40);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(300, 30);
            this.labelTitle.TabIndex = 0;
            this.labelTitle.Text = "Radio stations";
            // 
            // labelNameRadio
            // 
            this.labelNameRadio.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelNameRadio.Location = new System.Drawing.Point(340, 30);
            this.labelNameRadio.Name = "labelNameRadio";
            this.labelNameRadio.Size = new System.Drawing.Size(300, 22);
            this.labelNameRadio.TabIndex = 1;
            // 
            // labelTrack
            // 
            this.labelTrack.Location = new System.Drawing.Point(340, 55);
            this.labelTrack.Name = "labelTrack";
            this.labelTrack.Size = new System.Drawing.Size(300, 15);
            this.labelTrack.TabIndex = 2;
            // 
            // labelStatus
            // 
            this.labelStatus.ForeColor = System.Drawing.Color.DarkRed;
            this.labelStatus.Location = new System.Drawing.Point(650, 40);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(254, 30);
            this.labelStatus.TabIndex = 3;
            this.labelStatus.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // panelListRadio
            // 
            this.panelListRadio.AutoScroll = true;
            this.panelListRadio.Location = new System.Drawing.Point(30, 79);
            this.panelListRadio.Name = "panelListRadio";
            this.panelListRadio.Size = new System.Drawing.Size(874, 472);
            this.panelListRadio.TabIndex = 4;
            // 
            // ListRadio
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelTitle);
            this.Controls.Add(this.labelNameRadio);
            this.Controls.Add(this.labelTrack);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.panelListRadio);
            this.Name = "ListRadio";
            this.Size = new System.Drawing.Size(934, 581);
            this.ResumeLayout(false);
        }
    }
}
