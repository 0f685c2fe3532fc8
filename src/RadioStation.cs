/*
 * A clickable station tile: clicking its image passes the tile's id and name label texts to the
 * shared station list to start playback.
 */
using System;
using System.Windows.Forms;

namespace Broadcaster
{
    public partial class RadioStation : UserControl
    {
        public static RadioStation radio;
        public RadioStation()
        {
            InitializeComponent();
            // Each new tile overwrites this static reference, so it holds the most recently
            // constructed tile.
            radio = this;
        }

        #region Действия при нажатии

        private void ImageRadio_Click(object sender, EventArgs e)
        {
            ListRadio.radioList.StartPlayBackRadio(idRadio.Text, NameRadio.Text);
        }

        #endregion
    }
}
