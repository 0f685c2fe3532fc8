/*
 * Drives the broadcaster and the radio player end to end against the shared StubServer, and checks
 * the program's Ogg page writer directly. The broadcast tests choose stations through MainForm's
 * cards or a bare BroadcastManager, then read back the server's per-station .ogg recordings.
 * ReadPages splits the bytes into pages, checks each CRC with Crc and AssertCrc, and rebuilds
 * packets from the lacing values. ReadStreams then groups those packets into streams that each
 * open with an OpusHead page. Length and LogSince take a byte mark before an action, so later
 * checks see only what that action added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Concentus;
using NAudio.Wave;
using Xunit;
using static Broadcaster.Tests.Ui;

namespace Broadcaster.Tests
{
    /* choosing a station, broadcasting to it, the Ogg pages and listening to radio */
    [Collection("server")]
    public class BroadcastTests
    {
        private readonly StubServer server;

        /// <summary>
        /// xUnit hands in the fixture of the "server" collection, so these tests share one host and
        /// one recordings folder with the other classes in that collection.
        /// </summary>
        public BroadcastTests(StubServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// The station cards are the children of StationForm's panelListStation. Tests wait on
        /// their count to know that the user's station list has arrived.
        /// </summary>
        private static Control.ControlCollection Cards(MainForm form)
        {
            return Field<Panel>(Field<StationForm>(form, "stationForm"), "panelListStation").Controls;
        }

        private static long Length(string strPath)
        {
            // A file that does not exist yet counts as 0 bytes, so a mark taken before the server
            // has written anything is still a valid starting offset.
            return File.Exists(strPath) ? new FileInfo(strPath).Length : 0;
        }

        /* what the program has logged since the log file had nMark bytes */
        private static string LogSince(long nMark)
        {
            // Drops the first nMark bytes of the log, so assertions see only the lines written
            // after the mark was taken with Length.
            return Encoding.UTF8.GetString(File.ReadAllBytes(Logger.Log.strLogFile).Skip((int)nMark).ToArray());
        }

        /* Ogg CRC-32, bit by bit (RFC 3533) */
        private static uint Crc(IEnumerable<byte> data)
        {
            // The register starts at zero and there is no final XOR. Bits go most significant
            // first, as the Ogg page checksum requires, and 0x04C11DB7 is the CRC-32 generator
            // polynomial.
            uint nCrc = 0;
            foreach (byte b in data)
            {
                // Each byte enters the top eight bits of the register and is shifted out one bit
                // at a time. The polynomial is XORed in whenever a 1 leaves the top.
                nCrc ^= (uint)b << 24;
                for (int i = 0; i < 8; i++)
                    nCrc = (nCrc & 0x80000000) != 0 ? (nCrc << 1) ^ 0x04C11DB7 : nCrc << 1;
            }
            return nCrc;
        }

        private static void AssertCrc(byte[] header, byte[] body)
        {
            // The checksum is taken over the page with its own four CRC bytes (offsets 22 to 25)
            // zeroed. A copy is cleared so the caller's header keeps its stored value for the
            // comparison.
            byte[] zeroed = (byte[])header.Clone();
            Array.Clear(zeroed, 22, 4);
            Assert.Equal(Crc(zeroed.Concat(body)), BitConverter.ToUInt32(header, 22));
        }

        /* the pages of a recording, each CRC checked: their flags and whole packets */
        private static List<(int nFlags, int nSerial, List<byte[]> packets)> ReadPages(byte[] data)
        {
            var pages = new List<(int, int, List<byte[]>)>();
            // Each pass reads one page at nPos, so the data must consist of whole pages back to
            // back.
            for (int nPos = 0; nPos < data.Length;)
            {
                Assert.Equal("OggS", System.Text.Encoding.ASCII.GetString(data, nPos, 4));
                // Byte 26 counts the lacing values that follow the 27-byte fixed header, and the
                // body length is their sum. For example, lacing 255, 255, 90 gives a 600-byte
                // body.
                int nSegments = data[nPos + 26];
                byte[] header = data.Skip(nPos).Take(27 + nSegments).ToArray();
                byte[] body = data.Skip(nPos + header.Length).Take(header.Skip(27).Sum(v => v)).ToArray();
                AssertCrc(header, body);
                var packets = new List<byte[]>();
                var packet = new List<byte>();
                int nOffset = 0;
                // A lacing value below 255 ends a packet and 255 continues it. So 255, 255, 90
                // makes one 600-byte packet, and 255 followed by 0 makes one packet of exactly 255
                // bytes.
                foreach (byte nLace in header.Skip(27))
                {
                    packet.AddRange(body.Skip(nOffset).Take(nLace));
                    nOffset += nLace;
                    if (nLace < 255)
                    {
                        packets.Add(packet.ToArray());
                        packet.Clear();
                    }
                }
                // Keeps the header type flags (byte 5) and the stream serial number (bytes 14 to
                // 17) that ReadStreams needs.
                pages.Add((header[5], BitConverter.ToInt32(header, 14), packets));
                nPos += header.Length + body.Length;
            }
            return pages;
        }

        /* the streams recorded since nFrom: each a run of whole pages that begins with its own OpusHead page */
        private static List<List<byte[]>> ReadStreams(string strRecording, long nFrom)
        {
            var streams = new List<List<byte[]>>();
            int nSerial = 0;
            foreach (var page in ReadPages(File.ReadAllBytes(strRecording).Skip((int)nFrom).ToArray()))
            {
                // A flags value of exactly 0x02 is a beginning-of-stream page. Its single packet
                // must be OpusHead, and its serial is the one every later page of that stream must
                // carry.
                if (page.nFlags == 0x02)
                {
                    Assert.Equal("OpusHead", System.Text.Encoding.ASCII.GetString(page.packets.Single(), 0, 8));
                    nSerial = page.nSerial;
                    streams.Add(new List<byte[]>());
                }
                // nFrom must fall on a beginning-of-stream page. An earlier page either mismatches
                // the serial or, carrying serial 0, finds no stream in the list to add to.
                Assert.Equal(nSerial, page.nSerial);
                streams.Last().AddRange(page.packets);
            }
            return streams;
        }

        [Fact]
        public void ChosenStationLogsInBroadcastsOggOpusAndStops()
        {
            SaveState(strLogin, strPassword);
            MainForm form = Open();
            // Waits for both of the user's cards before picking one by its shown name.
            Assert.True(Pump(() => Cards(form).Count == 2));
            ControlStation card = Cards(form).Cast<ControlStation>().First(c => c.labelNameStation.Text == "Morning Wave");

            Call(card, "pbBroadcast_Click", null, EventArgs.Empty);

            // Choosing a station stores its id and name in BroadcastForm.station and in the saved
            // values read back through AI.GetRegValue.
            Assert.Equal(new[] { "101", "Morning Wave" }, BroadcastForm.station);
            Assert.Equal("101", AI.GetRegValue("stationID"));
            Assert.Equal("true", AI.GetRegValue("stationSelected"));
            BroadcastForm bcForm = Field<BroadcastForm>(form, "bcForm");
            Assert.True(bcForm.Visible);
            Assert.Equal("Morning Wave", Field<Label>(bcForm, "labelStationName").Text);
            // init_connection, set_salt, media_login, login OK
            Assert.True(Pump(() => Field<Panel>(bcForm, "panelBroadcast").Enabled));

            string strRecording = Path.Combine(server.strRecordings, "101.ogg");
            // The recording may already hold data from earlier tests, so growth is measured from
            // this length.
            long nStart = Length(strRecording);
            bcForm.btnStart.PerformClick();
            Assert.Equal("Stop", bcForm.btnStart.Text);
            // More than 20000 new bytes shows that audio pages are flowing, not just the two
            // header pages.
            Assert.True(Pump(() => Length(strRecording) > nStart + 20000));
            bcForm.btnStart.PerformClick();
            Assert.Equal("false", AI.GetRegValue("BroadcastStarted"));
            // A condition that never holds just waits out the time limit. The first wait lets data
            // in flight land, and the second shows that nothing more arrives after Stop.
            Pump(() => false, 1);
            long nStopped = Length(strRecording);
            Pump(() => false, 1);
            Assert.Equal(nStopped, Length(strRecording));

            // Start again on one connection, then Replace station and a station of lower bit rate:
            // each new stream carries nothing unsent of the one before
            bcForm.btnStart.PerformClick();
            Assert.True(Pump(() => Length(strRecording) > nStopped + 20000));
            Field<ToolStripMenuItem>(form, "toolStripMenuStation").PerformClick();
            Assert.True(Pump(() => Cards(form).Count == 2));
            card = Cards(form).Cast<ControlStation>().First(c => c.labelNameStation.Text == "Night Jazz");
            Call(card, "pbBroadcast_Click", null, EventArgs.Empty);
            Assert.True(Pump(() => Field<Panel>(bcForm, "panelBroadcast").Enabled));
            string strJazz = Path.Combine(server.strRecordings, "102.ogg");
            long nJazz = Length(strJazz);
            bcForm.btnStart.PerformClick();
            Assert.True(Pump(() => Length(strJazz) > nJazz + 10000));
            Assert.Equal("Stop", bcForm.btnStart.Text);
            // One stream since nJazz: the new station's recording opens with its own OpusHead
            // page, and every page carries that stream's serial.
            Assert.Single(ReadStreams(strJazz, nJazz));

            // From nStart, the 101 recording holds the first broadcast and the restart after Stop,
            // so there are two streams.
            var streams = ReadStreams(strRecording, nStart);
            Assert.Equal(2, streams.Count);
            // The second packet of an Ogg Opus stream is OpusTags. Offset 19 is 8 bytes of magic,
            // plus a 4-byte vendor length, plus a 7-byte vendor string.
            Assert.Equal("OpusTags", System.Text.Encoding.ASCII.GetString(streams[0][1], 0, 8));
            // after the vendor string, no user comments
            Assert.Equal(0, BitConverter.ToInt32(streams[0][1], 19));
            // the device stand-in's 440 Hz tone comes back out of the Opus packets
            IOpusDecoder decoder = OpusCodecFactory.CreateDecoder(48000, 2);
            // 48 kHz stereo: 960 samples per channel is one 20 ms frame, so the buffer holds 960 ×
            // 2 interleaved shorts.
            short[] pcm = new short[960 * 2];
            int nPeak = 0;
            // Skip(2) passes OpusHead and OpusTags, and 20 frames make 400 ms of audio.
            foreach (byte[] packet in streams[0].Skip(2).Take(20))
            {
                Assert.Equal(960, decoder.Decode(packet, pcm, 960));
                nPeak = Math.Max(nPeak, pcm.Max(s => Math.Abs((int)s)));
            }
            // A peak between 4000 and 12000 rules out both silence and full-scale output.
            Assert.InRange(nPeak, 4000, 12000);
            Close(form);
        }

        [Fact]
        public void SavedBroadcastResumesAtStartAndReplaceStationEndsIt()
        {
            // With a saved station 102 and a saved started broadcast, opening the form is expected
            // to start broadcasting without any click.
            SaveState(strLogin, strPassword, true, true);
            AI.SetRegValue("stationID", "102");
            AI.SetRegValue("stationName", "Night Jazz");
            string strRecording = Path.Combine(server.strRecordings, "102.ogg");
            long nStart = Length(strRecording);
            MainForm form = Open();
            BroadcastForm bcForm = Field<BroadcastForm>(form, "bcForm");

            Assert.True(Pump(() => Length(strRecording) > nStart + 10000));
            Assert.True(bcForm.Visible);
            Assert.Equal("Stop", bcForm.btnStart.Text);

            // Replace station returns to the list and clears both saved flags, and the recording
            // must then stop growing.
            Field<ToolStripMenuItem>(form, "toolStripMenuStation").PerformClick();
            Assert.True(Field<StationForm>(form, "stationForm").Visible);
            Assert.Equal("false", AI.GetRegValue("stationSelected"));
            Assert.Equal("false", AI.GetRegValue("BroadcastStarted"));
            Pump(() => false, 1);
            long nStopped = Length(strRecording);
            Pump(() => false, 1);
            Assert.Equal(nStopped, Length(strRecording));
            Close(form);
        }

        private BroadcastManager Connect(string strStation, int nBitRate = 96000)
        {
            // The manager is built with a null argument and connected to the server's
            // /live/<station> websocket. The connect task must finish with an empty error string.
            var manager = new BroadcastManager(null);
            var connect = manager.ConnectStation(strStation, "ws://" + server.strHost + "/live/" + strStation, nBitRate, 2, 0, 0, "");
            Assert.True(Pump(() => connect.IsCompleted));
            Assert.Equal("", connect.Result);
            return manager;
        }

        [Fact]
        public void RefusedStartStreamDisconnectsAndStartsCountdown()
        {
            // The saved login is cleared, and the credentials the manager sends are the ones set
            // on AI just below.
            SaveState("", "");
            AI.SetLoginAndPassword(strLogin, AI.Hash(strPassword));
            // not this user's station: media_login refuses, so start_mic comes before any login
            BroadcastManager manager = Connect("201");

            manager.StartBroadcast(0);

            // Waits up to 10 for the refusal to end broadcasting and start the reconnect
            // countdown, whose first value must be nReconnectMinTimeout + 1.
            Assert.True(Pump(() => !manager.IsBroadcasting() && manager.nCurReconnectTimeout > 0, 10));
            Assert.Equal(BroadcastManager.nReconnectMinTimeout + 1, manager.nCurReconnectTimeout);
            Assert.NotEqual("", manager.strTextError);
        }

        [Fact]
        public void PagesLargerThanSendBufferGoOutAlone()
        {
            SaveState("", "");
            AI.SetLoginAndPassword(strLogin, AI.Hash(strPassword));
            // the send buffer is sized at the connection's 6 kbit/s, the broadcast runs at 96
            BroadcastManager manager = Connect("101", 6000);
            // Starting only after the station login has completed keeps StartBroadcast from
            // running ahead of it.
            Assert.True(Pump(() => Field<bool>(manager, "bLoggedIn")));
            string strRecording = Path.Combine(server.strRecordings, "101.ogg");
            long nStart = Length(strRecording);

            // The second argument raises the encoding rate to 96 kbit/s, so single Ogg pages
            // outgrow a send buffer sized for 6 kbit/s.
            manager.StartBroadcast(0, 96000);

            Assert.True(Pump(() => Length(strRecording) > nStart + 10000));
            manager.DisconnectStation(true);
            // Every page read back passes its CRC and carries one serial, so each oversized page
            // arrived whole within a single stream.
            Assert.Single(ReadStreams(strRecording, nStart));
        }

        private class ProbeWave : WaveForm
        {
            /// <summary>
            /// Exposes the last value in WaveForm's fWave, the newest sample the wave view holds.
            /// </summary>
            public float Last => fWave[fWave.Length - 1];
        }

        [Fact]
        public void VolumeMultiplierClipsAtShortRange()
        {
            AI.SetLoginAndPassword(strLogin, AI.Hash(strPassword));
            BroadcastManager manager = Connect("201");
            // wider than the control is made
            var wave = new ProbeWave { Width = 500 };
            manager.SetWaveForm(wave);
            manager.fVolumeMult = 2.0f;
            // 3840 bytes are 1920 samples of 16 bits, each 20000. Doubled, each becomes 40000,
            // beyond short's maximum of 32767.
            byte[] pcm = new byte[3840];
            for (int i = 0; i < pcm.Length; i += 2)
                BitConverter.GetBytes((short)20000).CopyTo(pcm, i);

            // Calls the capture callback directly, with no sender, as a recording device's data
            // event would.
            manager.WaveInDataAvailable(null, new WaveInEventArgs(pcm, pcm.Length));

            // 40000 clipped to 32767; unclipped it would wrap to -25536
            Assert.InRange(wave.Last, 32700f, 32800f);
            manager.DisconnectStation(true);
        }

        [Fact]
        public void OggPagesLaceFlagAndChecksumPackets()
        {
            var stream = new OggStream(1234);
            // OggPacket takes the bytes, an end-of-stream flag, the granule position and the
            // packet number. Only the last packet below sets the flag.
            stream.PacketIn(new OggPacket(new byte[19], false, 0, 0));
            stream.PacketIn(new OggPacket(Enumerable.Range(0, 600).Select(i => (byte)i).ToArray(), false, 960, 1));
            // 70000 bytes need 275 lacing values (274 × 255 = 69870, plus a final 130), more than
            // a page can hold after the 600-byte packet's three.
            stream.PacketIn(new OggPacket(new byte[70000], true, 1920, 2));

            // the first page holds the first packet alone and begins the stream
            Assert.True(stream.PageOut(out OggPage first, true));
            // Bytes 5 and 6 are the header type (0x02, beginning of stream) and the low byte of
            // granule position 0.
            Assert.Equal(new byte[] { 0x02, 0 }, first.Header.Skip(5).Take(2).ToArray());
            // One segment with lacing 19: the whole first packet.
            Assert.Equal(new byte[] { 1, 19 }, first.Header.Skip(26).ToArray());
            AssertCrc(first.Header, first.Body);

            Assert.True(stream.PageOut(out OggPage second, true));
            Assert.Equal(0, second.Header[5]);
            Assert.Equal(1234, BitConverter.ToInt32(second.Header, 14));
            // Bytes 18 to 21 hold the page sequence number, which follows page 0.
            Assert.Equal(1, BitConverter.ToInt32(second.Header, 18));
            // 255 segments, the most a page can hold: 3 for the 600-byte packet (255, 255, 90) and
            // 252 for the large one, which is 64260 of its bytes.
            Assert.Equal(255, second.Header[26]);
            Assert.Equal(new byte[] { 255, 255, 90 }, second.Header.Skip(27).Take(3).ToArray());
            // The granule is that of the last packet completed on this page, the 600-byte one,
            // because the large packet ends only on the next page.
            Assert.Equal(960, BitConverter.ToInt64(second.Header, 6));
            Assert.Equal(Enumerable.Range(0, 600).Select(i => (byte)i), second.Body.Take(600));
            AssertCrc(second.Header, second.Body);

            // the rest of the large packet continues on the next page, which ends the stream
            Assert.True(stream.PageOut(out OggPage third, true));
            // 0x01 marks a page that continues a packet from the page before, and 0x04 marks the
            // end of the stream.
            Assert.Equal(0x01 | 0x04, third.Header[5]);
            Assert.Equal(1920, BitConverter.ToInt64(third.Header, 6));
            // The second body is 600 + 64260 = 64860 bytes and the third is the remaining 5740,
            // 70600 in all.
            Assert.Equal(600 + 70000, second.Body.Length + third.Body.Length);
            AssertCrc(third.Header, third.Body);
            Assert.False(stream.PageOut(out OggPage none, true));
        }

        /* the speaker stand-in writes to a new file; logged in, the menu shows the radio tiles */
        private static List<RadioStation> OpenRadio(out MainForm form, out string strSpeaker)
        {
            // GetTempFileName creates the file. Deleting it leaves a fresh path whose existence
            // later shows whether any audio reached the speaker output.
            strSpeaker = Path.GetTempFileName();
            File.Delete(strSpeaker);
            Environment.SetEnvironmentVariable("STUB_SPEAKER_PCM", strSpeaker);
            SaveState(strLogin, strPassword);
            form = Open();
            MainForm opened = form;
            Assert.True(Pump(() => Cards(opened).Count == 2));
            Field<ToolStripMenuItem>(form, "ToolStripMenuItemPlayRadio").PerformClick();
            FlowLayoutPanel panelTiles = Field<FlowLayoutPanel>(Field<ListRadio>(form, "listRadio"), "panelListRadio");
            // Three radio tiles, one of them for station 201, which is not among the user's two
            // cards.
            Assert.True(Pump(() => panelTiles.Controls.Count == 3));
            return panelTiles.Controls.Cast<RadioStation>().ToList();
        }

        [Fact]
        public void RadioTileClickShowsTrackAndPlaysStream()
        {
            List<RadioStation> tiles = OpenRadio(out MainForm form, out string strSpeaker);
            Assert.Equal(new[] { "Morning Wave", "Night Jazz", "City Talk" }, tiles.Select(t => t.NameRadio.Text));

            Call(tiles.First(t => t.idRadio.Text == "101"), "ImageRadio_Click", null, EventArgs.Empty);

            ListRadio listRadio = Field<ListRadio>(form, "listRadio");
            Assert.Equal("Morning Wave", Field<Label>(listRadio, "labelNameRadio").Text);
            // Waits for the track title and for more than 176400 bytes of decoded audio in the
            // speaker file.
            Assert.True(Pump(() => Field<Label>(listRadio, "labelTrack").Text == "Sunrise Theme" && Length(strSpeaker) > 44100 * 4));
            // the decoded 440 Hz tone, not silence
            byte[] pcm = File.ReadAllBytes(strSpeaker);
            // Reads the file as 16-bit samples. A peak between 10000 and 20000 shows a real
            // signal, not silence or clipping.
            Assert.InRange(Enumerable.Range(0, pcm.Length / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(pcm, i * 2))), 10000, 20000);

            // another tile while this one plays: the user's stop is not taken for a drop (no restart)
            long nLogMark = Length(Logger.Log.strLogFile);
            // The thread is taken before the switch to check that clicking another tile ends it
            // before the click returns.
            Thread playing = Field<Thread>(Field<RadioManager>(listRadio, "radioManager"), "playingThread");
            Call(tiles.First(t => t.idRadio.Text == "102"), "ImageRadio_Click", null, EventArgs.Empty);
            Assert.False(playing.IsAlive);
            Assert.True(Pump(() => Field<Label>(listRadio, "labelTrack").Text == "Blue Hour"));
            // This wait gives any reconnect logic time to run and log before the log is read.
            Pump(() => false, 5);
            string strLog = LogSince(nLogMark);
            Assert.Single(Regex.Matches(strLog, "Stop listen radio"));
            Assert.Contains("Start listen", strLog);
            Assert.DoesNotContain("Disconnect", strLog);
            Close(form);
        }

        [Fact]
        public void RadioStreamThatFailsShowsTrackAndIsTakenForADrop()
        {
            // the second server's data folder holds no MP3 files: each stream fails
            using (StubServer noStreams = StubServer.WithData("morning.mp3", "missing.mp3"))
            {
                // Runs the body with the program pointed at the second server's host.
                WithHost(noStreams.strHost, () =>
                {
                    List<RadioStation> tiles = OpenRadio(out MainForm form, out string strSpeaker);
                    long nLogMark = Length(Logger.Log.strLogFile);

                    Call(tiles.First(t => t.idRadio.Text == "101"), "ImageRadio_Click", null, EventArgs.Empty);

                    // the description that follows the start message is still taken
                    ListRadio listRadio = Field<ListRadio>(form, "listRadio");
                    Assert.True(Pump(() => Field<Label>(listRadio, "labelTrack").Text == "Sunrise Theme"));
                    string strLog = LogSince(nLogMark);
                    // Both the stream failure and the disconnect that follows it are logged as
                    // errors.
                    Assert.Contains("ERROR Radio stream", strLog);
                    Assert.Contains("ERROR Disconnect", strLog);
                    // No speaker file means no decoded audio was ever written.
                    Assert.False(File.Exists(strSpeaker));
                    Close(form);
                });
            }
        }

        [Fact]
        public void OfflineRadioSaysSoPlaysNothingAndBackwardShowsLogin()
        {
            List<RadioStation> tiles = OpenRadio(out MainForm form, out string strSpeaker);

            Call(tiles.First(t => t.idRadio.Text == "201"), "ImageRadio_Click", null, EventArgs.Empty);

            ListRadio listRadio = Field<ListRadio>(form, "listRadio");
            // Station 201 is offline, so the status label says so instead of a track.
            Assert.True(Pump(() => Field<Label>(listRadio, "labelStatus").Text == "The station is offline"));
            Pump(() => false, 2);
            Assert.False(File.Exists(strSpeaker));

            // Exit from the menu goes back to the login screen and empties the radio tile panel.
            Field<ToolStripMenuItem>(form, "ExitToolStripMenuItem").PerformClick();
            Assert.True(Field<LoginForm>(form, "loginForm").Visible);
            Assert.Empty(Field<FlowLayoutPanel>(listRadio, "panelListRadio").Controls);
            Close(form);
        }
    }
}
