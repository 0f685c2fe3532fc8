namespace Broadcaster
{
    partial class RadioStation
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.NameRadio = new System.Windows.Forms.Label();
            this.ImageRadio = new System.Windows.Forms.PictureBox();
            this.idRadio = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.ImageRadio)).BeginInit();
            this.SuspendLayout();
            // 
            // NameRadio
            // 
            this.NameRadio.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.NameRadio.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.NameRadio.Location = new System.Drawing.Point(0, 124);
            this.NameRadio.Name = "NameRadio";
            this.NameRadio.Size = new System.Drawing.Size(120, 15);
            this.NameRadio.TabIndex = 0;
            // 
            // ImageRadio
            // 
            this.ImageRadio.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ImageRadio.Location = new System.Drawing.Point(0, 0);
            this.ImageRadio.Margin = new System.Windows.Forms.Padding(0);
            this.ImageRadio.Name = "ImageRadio";
            this.ImageRadio.Size = new System.Drawing.Size(120, 120);
            this.ImageRadio.TabIndex = 1;
            this.ImageRadio.TabStop = false;
            this.ImageRadio.Click += new System.EventHandler(this.ImageRadio_Click);
            // 
            // idRadio
            // 
            this.idRadio.Location = new System.Drawing.Point(9, 19);
            this.idRadio.Name = "idRadio";
            this.idRadio.Size = new System.Drawing.Size(100, 23);
            this.idRadio.TabIndex = 2;
            // 
            // RadioStation
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.ImageRadio);
            this.Controls.Add(this.NameRadio);
            this.Controls.Add(this.idRadio);
            this.Name = "RadioStation";
            this.Size = new System.Drawing.Size(120, 144);
            ((System.ComponentModel.ISupportInitialize)(this.ImageRadio)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        public System.Windows.Forms.Label NameRadio;
        public System.Windows.Forms.PictureBox ImageRadio;
        public System.Windows.Forms.Label idRadio;
    }
}
