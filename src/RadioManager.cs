using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Logger;
using NAudio.Wave;
using Newtonsoft.Json;

namespace Broadcaster
{
    public class RadioManager
    {
        public EventHandler OffLoadProcess, OnLoadProcess;
      

        public EventHandler OnTrack, OnTextLimited, OfflineStation;

        public string StrTrack="";
        protected Stream ms;
      
        public WaveOut waveOut;
        protected WaveStream blockAlignedStream;
        protected Thread playingThread, readThread;
        protected Mp3FileReader mp3FileReader = null;
        protected const int bufferSize = 16384;
        protected const int bufferTargetSize = 32768;
        protected ListRadio radioList;
        protected WebSoketWrapper wsTalnotra;
        protected bool StartPlaying=false, Start;
        protected string urlRadio;
        private string StrUrl = "";
        private System.Timers.Timer timerRePlay;
        public RadioManager(ListRadio radioList=null)
        {
            this.radioList = radioList;
            OnTrack = null;
            wsTalnotra = null;
          
            StartPlaying =false;
            ms = null;
           

            waveOut = new WaveOut(WaveCallbackInfo.FunctionCallback());

        }


        public async Task<string> StartPlay(string Url)
        {if(StartPlaying)
            {
                return "";
            }
            StartPlaying = true;
            if (wsTalnotra != null)
            {
                wsTalnotra.Dispose();
            }
            wsTalnotra=new WebSoketWrapper(OnSocketMessage);
            StrUrl = Url;
            try
            {
              await  wsTalnotra.Connect(new Uri(StrUrl));
            }catch(Exception e)
            {Log.Error("Connect Radio ", e);
                Console.WriteLine("ConnectRadio: " + e.Message);
                return e.Message;
            }
            try
            {Console.WriteLine("START");
                wsTalnotra.SendText("{\"cmd\":\"add_player\",\"type\":\"link\"}");

            }catch(Exception e)
            {
                Log.Error("Add player ", e);
                return e.Message;
            }
          
            return "";
                
        }
       
       

        
        protected async Task OnSocketMessage(string strMessage)
        {
         


            Console.WriteLine(strMessage);
            dynamic answer;
            try
            {
                answer = JsonConvert.DeserializeObject(strMessage);
            }catch(Exception e)
            {
                Log.Error("OnSocketMessage", e);
                Console.WriteLine("OnSocketMessage"+e.Message);
                return;
            }

            if (answer == null || answer.cmd == null)
                return;
            switch ((string)answer.cmd)
            {

                case "start":
                    urlRadio = answer.url;
                    PlayMp3FromUrl();
                    LoadBuff();
                    break;
                case "set_desc":
                    // Cleared on every description, so a description without music leaves no
                    // title, though OnTrack is not raised.
                    StrTrack = "";
                   
                    if (answer.desc.status == "limited")
                    {
                        OnTextLimited?.Invoke(this, new EventArgs());
                    }
                    if (answer.desc.status == "offline")
                    {
                        OfflineStation?.Invoke(this, new EventArgs());
                    }


                    // An empty JSON array means no track is playing.
                    if (answer.desc.music != null && answer.desc.music.ToString() != "[]")
                    {
                        StrTrack = answer.desc.music[0].title;
                        OnTrack?.Invoke(this, new EventArgs());
                    }

                    break;




            }
            
          
        }



        private void LoadBuff()
        {
            // Blocks the calling thread, polling every 100 ms, until the player thread has started
            // playback or has ended without it (a stop, or a stream that failed).
            Thread player = playingThread;
            while (waveOut.PlaybackState != PlaybackState.Playing && player.IsAlive)
                Thread.Sleep(100);
            if (waveOut.PlaybackState == PlaybackState.Playing)
                OffLoadProcess?.Invoke(this, new EventArgs());
        }

        private void PlayMp3FromUrl()
        {
            // A repeated "start" message must not launch a second pair of reader and player
            // threads.
            if (Start)
                return;

            Start = true;
            
           
            int offset = 0;
          

            // Both threads keep this station's buffer: a stop or the next station only replaces the
            // field, and a thread whose buffer is no longer in it ends.
            Stream msBuffer = ms = new MemoryStream();
            Thread reader = this.readThread = new Thread((o) =>
            {
            try
            {
            using (var stream = WebRequest.Create(urlRadio).GetResponse().GetResponseStream())
                {
                    Logger.Log.Info("Start write stream");
                    byte[] buffer = new byte[bufferSize];
                    int read;
                    while ((read = stream.Read(buffer, offset, buffer.Length)) > 0 && Start == true)
                    {
                        // The decoder reads through Stream.Synchronized, which locks this same
                        // stream, so it never sees the position moved by the write.
                        lock (msBuffer)
                        {
                        if (ms != msBuffer)
                            break;
                        long pos = msBuffer.Position;



                        // Writes go to the end while the shared position stays where the decoder
                        // reads, so the player keeps reading from the same stream that is still
                        // being filled.
                        msBuffer.Position = msBuffer.Length;
                              msBuffer.Write(buffer, 0, read);
                              // Restores the read position so the decoder does not jump past data
                              // it has not played yet.
                              msBuffer.Position = pos;
                        }
                       
                        
                    }
                }
            }
            catch (Exception e)
            {
                // A stream that can't be reached or breaks ends the reader; the player then takes
                // it for a drop.
                Logger.Log.Error("Radio stream " + urlRadio, e);
            }
            });
            readThread.IsBackground = true;
            readThread.Start();

          

                this.playingThread = new Thread((o) =>
                {

                    Int64 nBuffered = 0;
                    // Waits until at least 32768 bytes are buffered, checking once a second, or
                    // until the reader has ended with less; a buffer no longer in the field means
                    // playback was stopped while waiting.
                    while (nBuffered < bufferTargetSize && reader.IsAlive)
                    {
                        if (ms != msBuffer)
                            return;
                        nBuffered = msBuffer.Length;
                        Thread.Sleep(1000);
                    }
                    
                    // Under the lock that StopMp3FromUrl stops in, so playback never starts after
                    // a stop.
                    lock (waveOut)
                    if (ms == msBuffer)
                    {
                        try
                        {
                        // Rewinds so the MP3 reader parses from the first buffered frame.
                        lock (msBuffer)
                            msBuffer.Position = 0;
                        blockAlignedStream = new BlockAlignReductionStream(WaveFormatConversionStream.CreatePcmStream(new Mp3FileReader(Stream.Synchronized(msBuffer))));
                        if (waveOut.PlaybackState != PlaybackState.Playing)
                        {
                            waveOut.Init(blockAlignedStream);
                            waveOut.Play();
                            Console.WriteLine("PlaybackState "+ waveOut.PlaybackState.ToString());
                            Logger.Log.Info("Start listen");
                        }
                        }
                        catch (Exception e)
                        {
                            // No MP3 frame in what the stream brought: taken for a drop below.
                            Logger.Log.Error("Radio stream", e);
                        }
                    }

                        // Playback ending while Start is still true means the stream dropped
                        // rather than being stopped by the user.
                        while (waveOut.PlaybackState == PlaybackState.Playing)
                            Thread.Sleep(100);
                    
                        
                    
                        if (Start)
                        {
                            Logger.Log.Error("Disconnect");
                            // Clears Start and schedules a restart in five seconds.
                            StartRePlay(); 
                            OnLoadProcess?.Invoke(this, new EventArgs());

                        }

                });
                this.playingThread.IsBackground = true;
                playingThread.Start();
            
            



        }
        public void StartRePlay()
        {
            Start = false;
            timerRePlay = new System.Timers.Timer(5000);
            timerRePlay.Elapsed += OnTimerRePlay;
         
            timerRePlay.Enabled = true;
        }
        void OnTimerRePlay(object sender, ElapsedEventArgs e)
        {
            // Stopped first so the restart runs only once per drop.
            timerRePlay.Stop();

            radioList.ReStart();
        }
        public void StopRePlay()
        {
            // Only a pending replay is cancelled; while Start is true no restart is scheduled.
            if(!Start && timerRePlay != null)
            timerRePlay.Stop();
        }
        public void StopMp3FromUrl()
        {
            if (!StartPlaying)
                return;
            Logger.Log.Info("Stop listen radio");
            // Cleared before stopping the output so the playing thread does not treat this stop as
            // a drop and schedule a replay; it is waited for, so the next station's Start is never
            // seen by it. The buffer is disposed under its lock once the field no longer holds it,
            // so the reader, which checks the field under that lock, never writes to it disposed.
            Stream msStopped = ms;
            lock (waveOut)
            {
            Start = false;
          
            waveOut.Stop();
            
            ms = null;
            }
            playingThread?.Join();
            if (msStopped != null)
                lock (msStopped)
                    msStopped.Dispose();
            // the decoder and the streams it feeds
            blockAlignedStream?.Dispose();
          
            wsTalnotra.Dispose();
            wsTalnotra = null;
            StartPlaying = false;
        }
    }
}
