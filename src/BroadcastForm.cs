/*
 * Screen for the selected station. It asks VClient for the channel parameters of station[0] and
 * hands the URL, bit rate and channel count to BroadcastManager to connect. The user can then
 * start or stop the broadcast and set the volume. Whether a broadcast is on is kept as the stored
 * "BroadcastStarted" value, which SetBroadcastStarted writes together with the button caption. A
 * failed request or connection starts the manager's reconnect timer, and the manager's OnReconnect
 * event runs InitBroadcast again.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Broadcaster
{
    /* экран трансляции выбранной станции */
    public class BroadcastForm : UserControl
    {
        /* id и название выбранной станции */
        public static string[] station = new string[2];

        protected BroadcastManager broadcastManager;
        protected VClient vcTalnotra;
        /// <summary>
        /// Bit rate from the last channel parameters that passed the check; the start button reuses
        /// it when no new connection is needed.
        /// </summary>
        protected int nBitRate;
        /// <summary>
        /// Stream name sent with the last connection; btnStart_Click compares the text box with it
        /// to decide whether to reconnect.
        /// </summary>
        protected string strConnectedStreamName = "";

        private System.ComponentModel.IContainer components = null;
        private Label labelStationName;
        private Panel panelBroadcast;
        private Label labelStreamName;
        private TextBox textBoxStreamName;
        private Label labelVolume;
        private TrackBar trackBarVolume;
        private WaveForm waveForm;
        public Button btnStart;
        private Label labelReconnect;
        private Label labelError;
        private Timer timerWave;

        public BroadcastForm()
        {
            InitializeComponent();

            labelStreamName.Text = _T.Get(labelStreamName.Text);
            labelVolume.Text = _T.Get(labelVolume.Text);
            btnStart.Text = _T.Get(btnStart.Text);
            vcTalnotra = new VClient(Broadcaster.Properties.Settings.Default.Protocol);

            broadcastManager = new BroadcastManager(this);
            broadcastManager.SetWaveForm(waveForm);
            // события приходят из потоков сокета и таймера, поэтому работа идёт в потоке UI
            broadcastManager.OnEnabledButton += (s, e) =>
            {
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    // The error is cleared before the labels are refreshed, so a message from an
                    // earlier failure is not shown once the panel becomes usable.
                    broadcastManager.strTextError = "";
                    ShowReconnectionText("", "");
                    SetEnabledPanelBroadcast(true);
                }));
            };
            broadcastManager.OnSetEnabledButton += (s, e) =>
            {
                this.BeginInvoke(new MethodInvoker(() => { btnStart.Enabled = true; }));
            };
            broadcastManager.OnSetReconnectText += (s, e) =>
            {
                this.BeginInvoke(new MethodInvoker(() => { ShowReconnectionText(broadcastManager.strReconnectionText, broadcastManager.strTextError); }));
            };
            broadcastManager.OnReconnect += (s, e) =>
            {
                this.BeginInvoke(new MethodInvoker(() => { InitBroadcast(); }));
            };
            broadcastManager.OnRestartRec += (s, e) =>
            {
                // соединение оборвалось во время трансляции: после входа она продолжится (BroadcastStarted)
                this.BeginInvoke(new MethodInvoker(() =>
                {
                    // The old connection is dropped with true before parameters are fetched again,
                    // so the new attempt does not start while the old one is still open.
                    broadcastManager.DisconnectStation(true);
                    InitBroadcast();
                }));
            };
        }

        public void ShowReconnectionText(string strText, string strError)
        {
            labelReconnect.Visible = strText != "";
            labelReconnect.Text = strText;
            labelError.Visible = strError != "";
            labelError.Text = strError;
        }

        public void NameStation()
        {
            labelStationName.Text = station[1];
        }

        public void SetEnabledPanelBroadcast(bool bEnabled)
        {
            panelBroadcast.Enabled = bEnabled;
        }

        public BroadcastManager GetBroadcastManager()
        {
            return broadcastManager;
        }

        public void DisconnectStation(bool bStopRecording)
        {
            broadcastManager.DisconnectStation(bStopRecording);
        }

        /* идёт ли трансляция */
        public bool CheckStartBroadcast()
        {
            // Only the exact text "true" counts; a missing value or any other value means no
            // broadcast is running.
            return AI.GetRegValue("BroadcastStarted") == "true";
        }

        /* параметры станции, затем соединение с ней */
        public void InitBroadcast()
        {
            broadcastManager.initChannel = true;
            vcTalnotra.GetChannelParams(station[0], OnGetChannelParamsOK, OnGetChannelParamsFail);
        }

        private bool OnGetChannelParamsOK(string strResponse)
        {
            dynamic channel = JsonConvert.DeserializeObject(strResponse);
            // If url, bit_rate or channels is absent, the reply goes down the failure path, which
            // also schedules a reconnect.
            if (channel.url == null || channel.bit_rate == null || channel.channels == null)
                return OnGetChannelParamsFail("Wrong answer from server");
            ConnectStation((string)channel.url, (int)channel.bit_rate, (int)channel.channels);
            return true;
        }

        private async void ConnectStation(string strLiveURL, int nBitRate, int nChannels)
        {
            this.nBitRate = nBitRate;
            strConnectedStreamName = textBoxStreamName.Text;
            string strError = await broadcastManager.ConnectStation(station[0], strLiveURL, nBitRate, nChannels, 0, 0, strConnectedStreamName);
            // An empty string means success; any other text is logged and leads to a reconnect,
            // just like a failed parameter request.
            if (strError != "")
                OnGetChannelParamsFail(strError);
        }

        /// <summary>
        /// Always returns true. It logs the raw text, keeps the _T.Get form for the error label and
        /// restarts the reconnect timer at BroadcastManager.nReconnectMinTimeout.
        /// </summary>
        private bool OnGetChannelParamsFail(string strError)
        {
            Logger.Log.Error("Connect station: " + strError);
            broadcastManager.strTextError = _T.Get(strError);
            broadcastManager.StartReconnectTimer(BroadcastManager.nReconnectMinTimeout);
            return true;
        }

        /* начинает трансляцию, когда после входа в реестре отмечено, что она шла */
        public void StartBroadcast()
        {
            // Can be reached from a non-UI thread, so the method re-posts itself through
            // BeginInvoke and returns.
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(StartBroadcast));
                return;
            }
            broadcastManager.StartBroadcast(0);
            SetBroadcastStarted(true);
        }

        private void SetBroadcastStarted(bool bStarted)
        {
            // Flag and caption change together, so the button reads "Stop" while the stored value
            // is "true".
            AI.SetRegValue("BroadcastStarted", bStarted ? "true" : "false");
            btnStart.Text = _T.Get(bStarted ? "Stop" : "Start");
        }

        private async void btnStart_Click(object sender, EventArgs e)
        {
            if (CheckStartBroadcast())
            {
                SetBroadcastStarted(false);
                await broadcastManager.StopBroadcast(true);
                return;
            }
            // Example: the last connection used stream name "news", and the user types "live" and
            // presses Start. The flag is set, the panel stays disabled until the manager raises
            // OnEnabledButton, and a full reconnect follows with the new name.
            if (textBoxStreamName.Text != strConnectedStreamName)
            {
                // имя потока передаётся при соединении: соединяемся заново, трансляция начнётся после входа
                SetBroadcastStarted(true);
                SetEnabledPanelBroadcast(false);
                broadcastManager.DisconnectStation(true);
                InitBroadcast();
                return;
            }
            broadcastManager.StartBroadcast(0, nBitRate);
            SetBroadcastStarted(true);
        }

        private void trackBarVolume_Scroll(object sender, EventArgs e)
        {
            // The track bar runs from 0 to 200 with a default of 100, so the multiplier spans 0.0
            // to 2.0; a value of 150 gives 1.5.
            broadcastManager.fVolumeMult = trackBarVolume.Value / 100f;
        }

        /// <summary>
        /// Fires every 100 ms from construction on, so the wave view repaints about ten times a
        /// second.
        /// </summary>
        private void timerWave_Tick(object sender, EventArgs e)
        {
            // PrepareWave не перерисовывает сам
            waveForm.Invalidate();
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
        /// The broadcast panel starts disabled and is enabled through SetEnabledPanelBroadcast,
        /// which the OnEnabledButton handler calls with true.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.labelStationName = new System.Windows.Forms.Label();
            this.panelBroadcast = new System.Windows.Forms.Panel();
            this.labelStreamName = new System.Windows.Forms.Label();
            this.textBoxStreamName = new System.Windows.Forms.TextBox();
            this.labelVolume = new System.Windows.Forms.Label();
            this.trackBarVolume = new System.Windows.Forms.TrackBar();
            this.waveForm = new WaveForm();
            this.btnStart = new System.Windows.Forms.Button();
            this.labelReconnect = new System.Windows.Forms.Label();
            this.labelError = new System.Windows.Forms.Label();
            this.timerWave = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.trackBarVolume)).BeginInit();
            this.panelBroadcast.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelStationName
            // 
            this.labelStationName.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelStationName.Location = new System.Drawing.Point(30, 40);
            this.labelStationName.Name = "labelStationName";
            this.labelStationName.Size = new System.Drawing.Size(580, 30);
            this.labelStationName.TabIndex = 0;
            // 
            // labelStreamName
            // 
            this.labelStreamName.Location = new System.Drawing.Point(0, 10);
            this.labelStreamName.Name = "labelStreamName";
            this.labelStreamName.Size = new System.Drawing.Size(354, 15);
            this.labelStreamName.TabIndex = 0;
            this.labelStreamName.Text = "Stream name";
            // 
            // textBoxStreamName
            // 
            this.textBoxStreamName.Location = new System.Drawing.Point(0, 28);
            this.textBoxStreamName.Name = "textBoxStreamName";
            this.textBoxStreamName.Size = new System.Drawing.Size(354, 20);
            this.textBoxStreamName.TabIndex = 1;
            // 
            // labelVolume
            // 
            this.labelVolume.Location = new System.Drawing.Point(0, 60);
            this.labelVolume.Name = "labelVolume";
            this.labelVolume.Size = new System.Drawing.Size(354, 15);
            this.labelVolume.TabIndex = 2;
            this.labelVolume.Text = "Volume";
            // 
            // trackBarVolume
            // 
            this.trackBarVolume.Location = new System.Drawing.Point(0, 78);
            this.trackBarVolume.Maximum = 200;
            this.trackBarVolume.Name = "trackBarVolume";
            this.trackBarVolume.Size = new System.Drawing.Size(354, 45);
            this.trackBarVolume.TabIndex = 3;
            this.trackBarVolume.TickFrequency = 10;
            this.trackBarVolume.Value = 100;
            this.trackBarVolume.Scroll += new System.EventHandler(this.trackBarVolume_Scroll);
            // 
            // waveForm
            // 
            this.waveForm.Location = new System.Drawing.Point(0, 130);
            this.waveForm.Name = "waveForm";
            this.waveForm.Size = new System.Drawing.Size(354, 150);
            this.waveForm.TabIndex = 4;
            // 
            // btnStart
            // 
            this.btnStart.Location = new System.Drawing.Point(127, 295);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(100, 32);
            this.btnStart.TabIndex = 5;
            this.btnStart.Text = "Start";
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // panelBroadcast
            // 
            this.panelBroadcast.Controls.Add(this.labelStreamName);
            this.panelBroadcast.Controls.Add(this.textBoxStreamName);
            this.panelBroadcast.Controls.Add(this.labelVolume);
            this.panelBroadcast.Controls.Add(this.trackBarVolume);
            this.panelBroadcast.Controls.Add(this.waveForm);
            this.panelBroadcast.Controls.Add(this.btnStart);
            this.panelBroadcast.Enabled = false;
            this.panelBroadcast.Location = new System.Drawing.Point(290, 110);
            this.panelBroadcast.Name = "panelBroadcast";
            this.panelBroadcast.Size = new System.Drawing.Size(354, 340);
            this.panelBroadcast.TabIndex = 1;
            // 
            // labelReconnect
            // 
            this.labelReconnect.ForeColor = System.Drawing.Color.DarkRed;
            this.labelReconnect.Location = new System.Drawing.Point(634, 40);
            this.labelReconnect.Name = "labelReconnect";
            this.labelReconnect.Size = new System.Drawing.Size(270, 15);
            this.labelReconnect.TabIndex = 2;
            this.labelReconnect.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.labelReconnect.Visible = false;
            // 
            // labelError
            // 
            this.labelError.ForeColor = System.Drawing.Color.DarkRed;
            this.labelError.Location = new System.Drawing.Point(534, 58);
            this.labelError.Name = "labelError";
            this.labelError.Size = new System.Drawing.Size(370, 30);
            this.labelError.TabIndex = 3;
            this.labelError.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.labelError.Visible = false;
            // 
            // timerWave
            // 
            this.timerWave.Enabled = true;
            this.timerWave.Interval = 100;
            this.timerWave.Tick += new System.EventHandler(this.timerWave_Tick);
            // 
            // BroadcastForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelStationName);
            this.Controls.Add(this.panelBroadcast);
            this.Controls.Add(this.labelReconnect);
            this.Controls.Add(this.labelError);
            this.Name = "BroadcastForm";
            this.Size = new System.Drawing.Size(934, 581);
            ((System.ComponentModel.ISupportInitialize)(this.trackBarVolume)).EndInit();
            this.panelBroadcast.ResumeLayout(false);
            this.panelBroadcast.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
