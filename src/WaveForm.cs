using System;
using System.Drawing;
using System.Windows.Forms;

namespace Broadcaster
{
    public class WaveForm : UserControl
    {
        //the number of samples that are compressed to one displayed point
        protected static int nSampleWidth = 2000;
        // wave amplification factor
        protected static float fWaveZoom = 5.0f;

        protected float[] fWave;

        public WaveForm()
        {
            InitializeComponent();

            // enable double buffering
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.DoubleBuffer, true);

            // initialize wave data
            Rectangle client_rect = ClientRectangle;
            // One point per column of the client width, 354 after InitializeComponent; OnResize
            // keeps the length at the current width, by which the later loops index.
            fWave = new float[client_rect.Width];
            for (int iWave = 0; iWave < client_rect.Width; ++iWave)
                fWave[iWave] = 0.0f;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Style &= ~0x2000000;     // Turn off WS_CLIPCHILDREN
                cp.Style &= ~0x04000000;    // turn off WS_CLIPSIBLINGS
                return cp;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // 0x84 is WM_NCHITTEST. Returning -1 (HTTRANSPARENT) passes mouse input to the window
            // underneath.
            if (m.Msg == 0x84)
            {
                // makes window transparent
                m.Result = new IntPtr(-1);
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Takes 16-bit little-endian samples and adds one column per 2000 samples. It does not
        /// call Invalidate, so the caller must trigger the repaint.
        /// </summary>
        public void PrepareWave(byte[] btNewWaveData)
        {
            Rectangle client_rect = ClientRectangle;
            int iSampleSize = 2;

            if (btNewWaveData.Length == 0) return;  // ignore empty data

            // we have the point for the last nNewPoints data waves
            int nNewPoints = (int)Math.Ceiling((float)btNewWaveData.Length / iSampleSize / nSampleWidth);

            // Shifts the history left by nNewPoints and drops the oldest columns. For example,
            // 8000 bytes give 8000/2/2000 = 2 points, and 8002 bytes give 3 points.
            for (int iWave = nNewPoints; iWave < client_rect.Width; ++iWave)
                fWave[iWave - nNewPoints] = fWave[iWave];

            for (int iNewPoint = 0; iNewPoint < nNewPoints; ++iNewPoint)
            {
                // how many samples to combine at most
                int nRangeSamples = Math.Min(nSampleWidth, btNewWaveData.Length / iSampleSize - iNewPoint * nSampleWidth);
                float fNewPointWeight = 0.0f;
                for (int iRangeSample = 0; iRangeSample < nRangeSamples; ++iRangeSample)
                {
                    // The two bytes make one sample, whose magnitude counts: FF,FF is -1 and
                    // counts as 1.
                    int iSampleValue = 0;
                    for (int i = 0; i < iSampleSize; ++i)
                        iSampleValue += btNewWaveData[iNewPoint * nSampleWidth * iSampleSize + iRangeSample * iSampleSize + i] * (1 << (i * 8));
                    if (iSampleValue > (1 << (iSampleSize * 8) >> 1))
                    {
                        // count backward
                        fNewPointWeight += (1 << (iSampleSize * 8)) - iSampleValue;
                    }
                    else
                    {
                        fNewPointWeight += iSampleValue;
                    }
                }
                fNewPointWeight /= nRangeSamples;

                // New points fill the rightmost columns, so the trace scrolls right to left.
                fWave[client_rect.Width - nNewPoints + iNewPoint] = fNewPointWeight;
            }
        }

        private void WaveForm_Paint(object sender, PaintEventArgs e)
        {
            // fake a constant value
            int iSampleSize = 2;

            Graphics g = e.Graphics;

            Pen waveForeground = new Pen(Color.DodgerBlue, 1.0f);
            Rectangle client_rect = ClientRectangle;

            g.Clear(Color.FromArgb(240, 241, 245));

            g.DrawLine(waveForeground, 0, client_rect.Height >> 1, client_rect.Width - 1, client_rect.Height >> 1);
            for (int iWave = 0; iWave < client_rect.Width; ++iWave)
            {
                // With a height of 150 and a value of 6553.6, the bar is 150/65536 * 6553.6 * 5 =
                // 75 pixels. Larger values reach past the control edges.
                int iWaveHeight = (int)Math.Round((float)client_rect.Height / (1 << (iSampleSize * 8)) * fWave[iWave] * fWaveZoom);
                g.DrawLine(waveForeground,
                    iWave, (client_rect.Height >> 1) - (iWaveHeight >> 1),
                    iWave, (client_rect.Height >> 1) + (iWaveHeight >> 1));
            }

            waveForeground.Dispose();
        }

        protected override void OnResize(EventArgs e)
        {
            // the wave keeps one point per column of the new width
            Array.Resize(ref fWave, ClientRectangle.Width);
            base.OnResize(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Do nothing. This will ensure WaveForm won't be repainted again when window is resized
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // WaveForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Name = "WaveForm";
            this.Size = new System.Drawing.Size(354, 150);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.WaveForm_Paint);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
