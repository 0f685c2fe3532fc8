/*
 * Displays one station as a card with a picture, name, description and a clickable icon. Clicking
 * the icon sets "stationSelected", loads the station list JSON, finds the channel whose title
 * matches the name label, and passes its id and title both to AI.SetRegValue and to
 * BroadcastForm.station. It then calls StationForm.stationForm.DeleteForms.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Broadcaster.Properties;
using static System.Environment;
using Color = System.Drawing.Color;
using FontFamily = System.Drawing.FontFamily;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Newtonsoft.Json;

namespace Broadcaster
{
    public class ControlStation : UserControl
    {
        public static ControlStation controlStation;
        private IContainer components;
        private PictureBox pbBroadcast;
        public PictureBox pbStation;
        public Label labelNameStation;
        public Label labelDiscStation;
        /// <summary>
        /// Appended directly to the common application data folder path, so the leading backslash
        /// supplies the separator.
        /// </summary>
        private string path_station_list = "\\VBroadcaster\\Station\\StationList";

        public ControlStation()
        {
            this.InitializeComponent();
            // With several cards, controlStation holds the last one built.
            controlStation = this;
        }
        private void pbBroadcast_Click(object sender, EventArgs e)
        {
            AI.SetRegValue("stationSelected", "true");

            dynamic stationList = JsonConvert.DeserializeObject(File.ReadAllText(GetFolderPath(SpecialFolder.CommonApplicationData) + path_station_list));

            // The first channel whose title equals the label wins; if none matches, only
            // "stationSelected" is written before DeleteForms runs.
            for (int i = 0; i < stationList.channels.Count; i++)
            {
                if (stationList.channels[i].title == labelNameStation.Text)
                {
                    // The assignment expression yields the stored value, so AI.SetRegValue and
                    // station[0] receive the same id.
                    AI.SetRegValue("stationID", BroadcastForm.station[0] = stationList.channels[i].id);
                    AI.SetRegValue("stationName", BroadcastForm.station[1] = stationList.channels[i].title);
                    break;
                }
            }
            StationForm.stationForm.DeleteForms();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labelNameStation = new Label();
            this.labelDiscStation = new Label();
            this.pbBroadcast = new PictureBox();
            this.pbStation = new PictureBox();
            ((ISupportInitialize)this.pbBroadcast).BeginInit();
            ((ISupportInitialize)this.pbStation).BeginInit();
            this.SuspendLayout();
            // 
            // labelNameStation
            // 
            this.labelNameStation.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.labelNameStation.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelNameStation.Location = new Point(228, 18);
            this.labelNameStation.Name = "labelNameStation";
            this.labelNameStation.Size = new Size(505, 40);
            this.labelNameStation.TabIndex = 2;
            this.labelNameStation.Text = "Название Станции";
            // 
            // labelDiscStation
            // 
            this.labelDiscStation.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.labelDiscStation.Font = new System.Drawing.Font("Microsoft Sans Serif", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelDiscStation.ForeColor = Color.DimGray;
            this.labelDiscStation.Location = new Point(229, 64);
            this.labelDiscStation.Name = "labelDiscStation";
            this.labelDiscStation.Size = new Size(504, 89);
            this.labelDiscStation.TabIndex = 3;
            this.labelDiscStation.Text = "Описание Станции";
            // 
            // pbBroadcast
            // 
            this.pbBroadcast.Anchor = AnchorStyles.Right;
            this.pbBroadcast.Cursor = Cursors.Hand;
            this.pbBroadcast.Image = ((Image)(Resources.micro));
            this.pbBroadcast.Location = new Point(739, 43);
            this.pbBroadcast.Name = "pbBroadcast";
            this.pbBroadcast.Size = new Size(70, 70);
            this.pbBroadcast.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pbBroadcast.TabIndex = 1;
            this.pbBroadcast.TabStop = false;
            this.pbBroadcast.Click += new EventHandler(this.pbBroadcast_Click);
            // 
            // pbStation
            // 
            this.pbStation.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.pbStation.Location = new Point(10, 10);
            this.pbStation.Margin = new Padding(10);
            this.pbStation.Name = "pbStation";
            this.pbStation.Size = new Size(206, 149);
            this.pbStation.TabIndex = 0;
            this.pbStation.TabStop = false;
            // 
            // ControlStation
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(this.labelDiscStation);
            this.Controls.Add(this.labelNameStation);
            this.Controls.Add(this.pbBroadcast);
            this.Controls.Add(this.pbStation);
            this.Margin = new Padding(0);
            this.Name = "ControlStation";
            this.Size = new Size(857, 169);
            ((ISupportInitialize)this.pbBroadcast).EndInit();
            ((ISupportInitialize)this.pbStation).EndInit();
            this.ResumeLayout(false);
        }
    }
}
