/*
 * Captures microphone audio, encodes it with Opus, wraps it in Ogg pages and streams it over a
 * WebSocket as binary messages, while handling the login exchange and a reconnect countdown.
 * ConnectStation must run first, because it builds the encoder, the socket and a fresh Ogg stream;
 * it returns an empty string on success. StartBroadcast then opens the input device and sends
 * start_mic. Each captured block reaches WaveInDataAvailable, which cuts it into encoder-sized
 * segments and, once login has succeeded and the header page is out, hands the pages to AddBuffer.
 * Incoming text goes to OnSocketMessage, which drives login, disconnects on a redirect or a
 * refused stream, and starts the reconnect timer that raises the form events.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using NAudio.Wave;
using Newtonsoft.Json;
using FragLabs.Audio.Codecs;
using System.Timers;
using System.Windows.Forms;
using System.Runtime.CompilerServices;


namespace Broadcaster
{
	public class BroadcastManager
	{
		protected const int nReceiveChunkSize	= 1024;
		protected const int nSendChunkSize		= 1024;
		protected const int nSampleRate			= 48000;
		protected const int nDefaultChannels	= 2;
		protected const int nSampleBits			= 16;
		protected const int nDefaultBitRate		= 96000;
		/// <summary>
		/// At 48000 Hz, 960 frames make one 20 ms encoder segment.
		/// </summary>
		protected const int nSegmentFrames		= 960;
		/// <summary>
		/// Each capture block holds 100 ms of audio, so one block normally yields several segments.
		/// </summary>
		protected const int nBufferMilliseconds	= 100;
		protected const int nOpusPreSkip		= 3840;
		/// <summary>
		/// A segment is packed only while fewer than this many are in progress at once; otherwise
		/// it is encoded but not sent.
		/// </summary>
		protected const int nMaxUnsentChunks	= 3;
		protected const int nMaxPingTimeout		= 10;
		/// <summary>
		/// Reconnect timeouts are in seconds, because the countdown timer ticks once every 1000 ms.
		/// </summary>
		public const int nReconnectMinTimeout	= 5;
		public const int nReconnectMaxTimeout	= 60;
		public EventHandler OnSetReconnectText;
		public EventHandler OnSetReconnectTextStation;
		public EventHandler OnReconnect;
		public EventHandler GetStationsListChannel;
		public EventHandler OnSetEnabledButton;
		public EventHandler OnRestartRec;
		public EventHandler OnEnabledButton;
		public String strStation;
		/// <summary>
		/// Decides which event pair the reconnect countdown raises: the text and reconnect events
		/// when true, the station text and channel list events when false.
		/// </summary>
		public bool initChannel;

		protected WebSoketWrapper		wsTalnotra;
		protected VClient				vcTalnotra;
		protected bool					bBroadcasting;
		protected bool					bEncodingInProcess;
		protected bool					bLoggedIn;
		protected WaveForm				waveForm;
		protected int					nUnsentChunks;
		protected BroadcastForm			broadcastForm;
		protected System.Timers.Timer	timerReconnect;
		protected System.Timers.Timer	timerChannel;
		/// <summary>
		/// The countdown start value (timeout plus one); StopReconnectTimer resets it to 1.
		/// </summary>
		public int						nCurReconnectTimeout;
		protected int					nTimeToReconnect;
		public String					strReconnectionText;
		public String 					strTextError;
		public float					fVolumeMult;
		/// <summary>
		/// Sizes Buffer to one fifth of a second of encoded output at the encoder bitrate.
		/// </summary>
		private const int				SEND_FREQUENCY = 5;
		/// <summary>
		/// Whole seconds since the Unix epoch, refreshed on connect, start, reconnect and each
		/// ping_on_receive message.
		/// </summary>
		protected int 					nLastPingTime;
		protected WaveIn		waveIn;
		protected BufferedWaveProvider	playBuffer;
		protected OpusEncoder			opusEncoder;
		protected OpusDecoder			opusDecoder;

		protected int			nBytesPerSegment;
		/// <summary>
		/// PCM bytes left over after the last whole segment, prepended to the next capture block.
		/// </summary>
		protected byte[]		btNotEncodedBuffer;
		protected int			nChannels;
		protected OggStream		oggStream;
		/// <summary>
		/// False until the header page of the current Ogg stream has gone out; audio pages are held
		/// back until then.
		/// </summary>
		protected bool			bOGGHeaderSent;
		/// <summary>
		/// Collects Ogg pages so that several go out in one binary message; BufferDataSize counts
		/// the bytes in use.
		/// </summary>
		private byte[]			Buffer;
		private int				BufferDataSize;
		private String			StreamName;
		

		public BroadcastManager(BroadcastForm broadcastForm = null)
		{
			
			this.broadcastForm	= broadcastForm;

			strReconnectionText = "";
			strTextError = "";
			OnReconnect = null;
			GetStationsListChannel = null;
			OnSetReconnectText = null;
			OnSetReconnectTextStation = null;
			OnSetEnabledButton = null;
			oggStream = null;
			bOGGHeaderSent = false;
			bBroadcasting		= false;
			bLoggedIn			= false;
			bEncodingInProcess	= false;
			waveForm			= null;
			nUnsentChunks		= 0;
			timerReconnect		= null;
			fVolumeMult = 1.0f;
			waveIn = null;
			initChannel		= true;
			// The login client gets its protocol from the application settings.
			vcTalnotra = new VClient(Properties.Settings.Default.Protocol);
			nLastPingTime = (int)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalSeconds;
		}


		/// <summary>
		/// Returns an empty string on success and the exception message when connecting or sending
		/// init_connection fails; in both failure cases bBroadcasting stays false, so captured
		/// audio is ignored.
		/// </summary>
		public async Task< String > ConnectStation( String strStation, String strLiveURL, 
			int nBitRate, int nChannels, int nInputDevice, int nOutputDevice, String strStreamName )
		{
			this.StreamName = strStreamName;
			bBroadcasting = false;
			
			// an encoder left by a connection that failed is not used again
			if( opusEncoder != null )
				opusEncoder.Dispose();
			this.opusEncoder	= OpusEncoder.Create( nSampleRate, nChannels, FragLabs.Audio.Codecs.Opus.Application.Voip );
			this.opusEncoder.Bitrate = nBitRate;
			// Input bytes per 960-frame segment; WaveInDataAvailable slices PCM by this size.
			this.nBytesPerSegment	= opusEncoder.FrameByteCount( nSegmentFrames );
			// With a bitrate of 96000 this is 96000 / 8 / 5 + 1 = 2401 bytes.
			this.Buffer = new byte[opusEncoder.Bitrate / 8 / SEND_FREQUENCY + 1];
			this.strStation			= strStation;
			this.nChannels = nChannels;

			if( wsTalnotra != null )
			{
				wsTalnotra.Dispose();
			}

			nUnsentChunks = 0;
			// Text messages from the socket are routed to OnSocketMessage.
			wsTalnotra = new WebSoketWrapper( OnSocketMessage, null );

			try
			{
				await wsTalnotra.Connect( new Uri( strLiveURL ) );
			}
			catch( Exception e )
			{
				Logger.Log.Error("StartBroadcast: ", e);
				Console.WriteLine("StartBroadcast: " + e.Message );
				return e.Message;
			}

			try
			{
				wsTalnotra.SendText( "{\"cmd\":\"init_connection\",\"type\":\"broadcast\"}" );
			}
			catch( Exception e )
			{
				Logger.Log.Error("StartBroadcast: ", e);
				Console.WriteLine("StartBroadcast: " + e.Message );
				return e.Message;
			}

			nLastPingTime = (int)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalSeconds;

			// A new session starts with no leftover PCM, an empty send buffer and an Ogg stream
			// with a random serial whose header has not been sent.
			btNotEncodedBuffer = new byte[0];
			bBroadcasting = true;
			oggStream = new OggStream(new Random().Next());
			BufferDataSize = 0;
			bOGGHeaderSent = false;

			return "";
		}

		/// <summary>
		/// Does nothing unless a broadcast is active, so repeated calls are harmless. Recording is
		/// stopped and released only when bStopRecording is set; otherwise the capture device keeps
		/// running and its data is dropped by the bBroadcasting check.
		/// </summary>
		public void DisconnectStation( bool bStopRecording = false )
		{
			if( !bBroadcasting )
			{
				return;
			}

			bBroadcasting = false;

			opusEncoder.Dispose();
			opusEncoder = null;
			if( opusDecoder != null )
				opusDecoder.Dispose();
			opusDecoder = null;
			if( waveIn != null & bStopRecording )
				waveIn.StopRecording(); 
			Console.WriteLine("StopConnect");
			Logger.Log.Info("Exit Station");
			// The output side is closed only on a socket that reports ready; errors there are
			// logged and the teardown continues.
			if( wsTalnotra != null && wsTalnotra.ReadyState() )
			{
				try
				{
					wsTalnotra.CloseOutput();			
				}
				catch( Exception e )
				{
					Logger.Log.Error( "StopConnect: ", e );
					Console.WriteLine("StopConnect: " + e.Message );
				}
			}

			// Clearing the login flag means the next session must log in again before audio pages
			// are sent.
			OnSocketDisconnected();

			if( wsTalnotra != null )
				wsTalnotra.Dispose();
			wsTalnotra = null;
			if( waveIn != null & bStopRecording )
			{
				waveIn.Dispose();
				waveIn = null;
			}
			playBuffer = null;
		}


		/// <summary>
		/// Runs for each capture block. Leftover bytes plus the new block are cut into whole
		/// segments. For example, with a 3840-byte segment and 20000 bytes in hand, 5 segments are
		/// encoded and 800 bytes carry over.
		/// </summary>
		public async void WaveInDataAvailable( object sender, WaveInEventArgs e )
		{
			if( !bBroadcasting )
			{
				return;
			}

			// The header page goes out before the first audio page of a stream; if sending it
			// throws, the whole block is dropped.
			if( bLoggedIn == true && bOGGHeaderSent == false && oggStream != null )
			{
				try
				{
					await SendOpusHeader();	
				}
				catch( Exception ex )
				{
					Logger.Log.Error( "WaveInDataAvailable: ", ex.InnerException );
					Console.WriteLine("WaveInDataAvailable: " + ex.Message);
					return;
				}
			}

			// Marks encoding as in progress; the flag is cleared after the last segment or when
			// the encoder throws.
			bEncodingInProcess = true;

			byte[] btData = new byte[e.BytesRecorded + btNotEncodedBuffer.Length];
			for( int i = 0; i < btNotEncodedBuffer.Length; i++)
			{
				btData[i] = btNotEncodedBuffer[i];
			}
			for( int i = 0; i < e.BytesRecorded; i++ )
			{
				btData[i + btNotEncodedBuffer.Length] = e.Buffer[i]; 
			}

			int nSegmentSize = nBytesPerSegment;
			int nSegmentCount = btData.Length / nSegmentSize;
			int nSegmentsEnd = nSegmentCount * nSegmentSize;
			int nSegmentLeft = btData.Length - nSegmentsEnd;
			btNotEncodedBuffer = new byte[nSegmentLeft];
			for( int i = 0; i < nSegmentLeft; i++ )
			{
				btNotEncodedBuffer[i] = btData[nSegmentsEnd + i];
			}

			int nSegmentsEncoded = 0;
	
			for( int j = 0; j < nSegmentCount; j++ )
			{		
				byte[] btSegmentData = new byte[ nSegmentSize ];			
				for( int i = 0; i < btSegmentData.Length; i++ )
				{
					btSegmentData[i] = btData[j * nSegmentSize + i]; 
				}

				// Scales each little-endian 16-bit sample by fVolumeMult and clamps it. For
				// example, 20000 × 2.0 = 40000 becomes 32767. A result of -1 is written back as
				// bytes 255 and 255.
				for( int i = 0; i < btSegmentData.Length; i += 2 )
				{
					int nValue = (int)((short)(btSegmentData[i] + (btSegmentData[i + 1] << 8)) * fVolumeMult);

					if( nValue > short.MaxValue )
						nValue = short.MaxValue;
					else if( nValue < short.MinValue )
						nValue = short.MinValue;

					btSegmentData[i] = (byte)(nValue & 255 );
					btSegmentData[i+1] = (byte)((nValue & 65280) >> 8);
				}

				int nSegmentLength = 0;
				byte[] btSegment;
				try
				{
					// If the encoder throws, the rest of this block is dropped, but the leftover
					// bytes have already been saved for the next block.
					btSegment = opusEncoder.Encode(btSegmentData, btSegmentData.Length, out nSegmentLength);
				}
				catch
				{
					bEncodingInProcess = false;
					return;
				}

				// The waveform receives the volume-scaled PCM, not the encoded bytes.
				if( waveForm != null )
				{
					waveForm.PrepareWave( btSegmentData );
				}

				// Segments that are encoded before login, or before the header is out, are shown
				// on the waveform but never sent.
				if( bLoggedIn == true && bOGGHeaderSent == true )
				{
					nUnsentChunks++;
					
					if( nUnsentChunks < nMaxUnsentChunks )
					{

						byte[] opdata = new byte[nSegmentLength];
						Array.Copy(btSegment, opdata, nSegmentLength);
						OggPacket packet = new OggPacket(opdata, false, 0, 0);
						nSegmentsEncoded++;
						oggStream.PacketIn(packet);
						OggPage page;
						// Flushing pages after each packet keeps one Ogg page per Opus packet, so
						// audio leaves without waiting for a page to fill.
						while(oggStream.PageOut(out page, true))
						{
							try
							{

								ArraySegment<byte> header = new ArraySegment<byte>(page.Header, 0, page.Header.Length);
								AddBuffer(new ArraySegment<byte>((header.Concat(page.Body)).ToArray()));
							}
							catch(Exception ex)
							{
								Logger.Log.Error("WaveInDataAvailable: " + ex.GetBaseException().Message);
								Console.WriteLine(ex.Message);
								// If a send fails while the form still reports a started
								// broadcast, a reconnect is scheduled; otherwise only the button
								// event is raised. Either way the rest of the block is abandoned.
								if( broadcastForm.CheckStartBroadcast() )
								{
									StartReconnectTimer(nReconnectMinTimeout );
								}
								else
								{
									if (OnSetEnabledButton != null)
										OnSetEnabledButton(this, new EventArgs());	
								}
								return;
							}
						}
						nUnsentChunks--;
					}
				}
			}

			bEncodingInProcess = false;
		}

		/// <summary>
		/// Pages collect while the total stays below Buffer.Length. Otherwise the collected bytes
		/// go out as one binary message and the page is retried on the emptied buffer; a page that
		/// does not fit the empty buffer goes out alone.
		/// </summary>
		protected void AddBuffer(ArraySegment<byte> page)
		{
			if( BufferDataSize + page.Count < Buffer.Length )
			{
				Array.Copy( page.Array, 0, Buffer, BufferDataSize, page.Count ); 
				BufferDataSize += page.Count;
			}
			else if( BufferDataSize == 0 )
			{
				wsTalnotra.SendBinary(page);
			}
			else
			{
				// For example, with 2401-byte Buffer, 2000 bytes held and a 500-byte page: 2500 is
				// not below 2401, so the 2000 bytes go out and the page is then copied into the
				// emptied buffer.
				wsTalnotra.SendBinary(new ArraySegment<byte>(Buffer, 0, BufferDataSize));
				BufferDataSize = 0;
				AddBuffer(page);
			}
		}

		/// <summary>
		/// Puts two fixed packets into the Ogg stream, the first carrying the channel count and the
		/// second numbered 1, and sends the first page they produce straight to the socket,
		/// bypassing Buffer. The header counts as sent even when that send throws.
		/// </summary>
		protected async Task SendOpusHeader()
		{
			OggPacket packet = new OggPacket( new byte[]
			{ 
				0x4f, 0x70, 0x75, 0x73, 0x48, 0x65, 0x61, 
				0x64, 
				0x01, 
				(byte)nChannels, 
				0x00, 0x0f, 
				0x00, 0x00, 0x00, 0x00,
				0x00, 0x00, 0x00
			}, false, 0, 0
			);

			oggStream.PacketIn(packet);
			packet = new OggPacket( new byte[]
			{ 
				0x4f, 0x70, 0x75, 0x73, 0x54, 0x61, 0x67, 0x73, 
				0x07, 0x00, 0x00, 0x00,
				0x4f, 0x67, 0x67, 0x4f, 0x70, 0x75, 0x73, 0x00, 
				0x00, 0x00, 0x00
			}, false, 0, 1	
			);
			oggStream.PacketIn(packet);
			OggPage page;
			if(oggStream.PageOut(out page, true))
			{
				byte[] data = new byte[page.Header.Length + page.Body.Length];
				System.Array.Copy(page.Header, data,  page.Header.Length);
				System.Array.Copy(page.Body, 0, data, page.Header.Length, page.Body.Length);
				Console.WriteLine("HEADER SEND: " + String.Format("{0:d}", page.Header.Length + page.Body.Length));
				try
				{
					wsTalnotra.SendBinary(new ArraySegment<byte>(data, 0, data.Length));
				}
				catch( Exception ex)
				{
					Logger.Log.Error( "SendOpusHeader: ", ex );
					Console.WriteLine("SendOpusHeader: " + ex.Message );
				}
			}

			bOGGHeaderSent = true;
		}
		

		[MethodImpl( MethodImplOptions.Synchronized )]
		public void StartReconnectTimer( int nTimeout )
		{
			// Only one countdown runs at a time, whichever threads ask for it. Later calls are
			// ignored, whatever their timeout.
			if( timerReconnect != null )
			{
				return;
			}
			// A default error text is set only when no earlier step has set one.
			if( strTextError == "" )
				strTextError = _T.Get( "The connection is broken" );
			Logger.Log.Info("Start Timer");
			
			timerReconnect = new System.Timers.Timer(1000);
			if( initChannel == true )
			{
				
				Console.WriteLine("start timer");
				
			}
			else 
			{
				
				Console.WriteLine("Get channel");
				

			}
			
			if( nTimeout > nReconnectMaxTimeout )
			{
				nTimeout = nReconnectMaxTimeout;
			}
			// One extra second is added because each tick decrements before showing the number.
			// With a timeout of 5, the counter starts at 6, the first tick shows 5, and the sixth
			// tick reaches 0 and reconnects. Timeouts above 60 are capped at 60.
			nCurReconnectTimeout = nTimeToReconnect = nTimeout + 1;
			timerReconnect.Elapsed += new ElapsedEventHandler( OnReconnectTimer );
			timerReconnect.Enabled = true;
			

		}

		/// <summary>
		/// Raised once a second on a timer thread, so the handlers it invokes run off the UI
		/// thread.
		/// </summary>
		protected void OnReconnectTimer(object source, ElapsedEventArgs e)
		{
			Console.WriteLine("tick");
			nTimeToReconnect--;

			strReconnectionText = String.Format( "{0:s} {1:d} {2:s}", 
				_T.Get( "Reconnecting in" ), nTimeToReconnect,
				(nTimeToReconnect > 1) ? _T.Get( "seconds" ) : _T.Get( "second" ) );

			if( initChannel == false )
				OnSetReconnectTextStation?.Invoke( this, new EventArgs() );
			else
				OnSetReconnectText?.Invoke( this, new EventArgs() );
			
			// At zero the timer is released, so a later StartReconnectTimer call can start a new
			// countdown.
			if( nTimeToReconnect <= 0 && timerReconnect != null )
			{
				nLastPingTime = (int)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalSeconds;
				timerReconnect.Stop();
				timerReconnect.Dispose();
				timerReconnect = null;
				strReconnectionText = String.Format( _T.Get( "Reconnecting" ) );



				if( initChannel == false ){
					OnSetReconnectTextStation?.Invoke( this, new EventArgs() );
					GetStationsListChannel?.Invoke( this, new EventArgs() );
				}
				else{
					OnSetReconnectText?.Invoke( this, new EventArgs() );
					// An active broadcast asks for recording to restart; otherwise a full
					// reconnect is requested.
					if( bBroadcasting == true )
					{
						 OnRestartRec?.Invoke( this, new EventArgs() );

					}
					else
					{
						OnReconnect?.Invoke( this, new EventArgs() );


					}
					
				}

			}
		}

		/// <summary>
		/// Stops a running countdown, clears both the reconnect and error texts, and tells the
		/// matching text handler so the display is emptied.
		/// </summary>
		private void StopReconnectTimer()
		{
			if( timerReconnect == null )
			{
				return;
			}
			nCurReconnectTimeout = 1;
			timerReconnect.Stop();
			timerReconnect.Dispose();
			timerReconnect = null;
			Logger.Log.Info("Stop Timer");
			strReconnectionText = "";
			strTextError = "";
			if( initChannel == false )
				OnSetReconnectTextStation?.Invoke( this, new EventArgs() );
			else
				OnSetReconnectText?.Invoke( this, new EventArgs() );
		}

		/// <summary>
		/// The salt and the station go to the login client; its answer arrives in one of the two
		/// callbacks below.
		/// </summary>
		protected void OnLoginRequest( String strSalt )
		{
			Console.WriteLine( "OnLoginRequest" );
			Logger.Log.Info("On Login Request");
			vcTalnotra.MediaLogin( strStation, strSalt, OnLoginRequestSuccessful, OnLoginRequestFail );
		}

		/// <summary>
		/// Returns false, and sends nothing, when the response has no login or password field;
		/// otherwise it sends the login command with the password value as the hash.
		/// </summary>
		protected bool OnLoginRequestSuccessful( String strResponse )
		{
			Console.WriteLine( "OnLoginRequestSuccessful" );
			Logger.Log.Info("On Login Request Successful");
			dynamic loginResponse = JsonConvert.DeserializeObject(strResponse);

			if( loginResponse.login == null || loginResponse.password == null )
			{
				return false;
			}
			wsTalnotra.SendText( "{" +
				"\"cmd\":\"login\"," +
				"\"login\":\"" + loginResponse.login + "\"," +
				"\"hash\":\"" + loginResponse.password + "\"" +
				"}"
			);
			return true;
		}

		private bool OnLoginRequestFail( String response )
		{
			Logger.Log.Error("On Login Request Fail " + response );
			Console.WriteLine( "OnLoginRequestFail " + response );
			// The failure text is passed through _T.Get and kept for the reconnect display.
			strTextError = String.Format( _T.Get( response ) );
			return true;
		}

		/// <summary>
		/// Requires an earlier successful ConnectStation, because it uses the encoder, the channel
		/// count and the socket that it creates.
		/// </summary>
		public void StartBroadcast( int nInputDevice )
		{
			nLastPingTime = (int)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalSeconds;
			
			bBroadcasting	= true;
			
			// A new capture device is created on each call, and WaveInDataAvailable is attached to
			// it.
			waveIn = new WaveIn( WaveCallbackInfo.FunctionCallback() );
			waveIn.BufferMilliseconds	= nBufferMilliseconds;
			waveIn.DeviceNumber			= nInputDevice;
			waveIn.DataAvailable		+= WaveInDataAvailable;
			
			waveIn.WaveFormat			= new WaveFormat( nSampleRate, nSampleBits, nChannels );
			try
			{
				waveIn.StartRecording();
			}
			catch( Exception e )
			{
				waveIn.Dispose();
				waveIn = null;
				Console.WriteLine( e.Message );
				Logger.Log.Error( "Microphone access error", e );
				strTextError = String.Format( _T.Get( "Microphone access error" ) );
				StartReconnectTimer( nReconnectMinTimeout );
				// the server is not told of a start without a microphone
				return;
			}
			// Printed before the send: a refusal that comes back at once disconnects, which releases
			// the encoder, on the socket's thread.
			Console.WriteLine( "{\"cmd\":\"start_mic\",\"format\":\"ogg\",\"channels\":\"" + opusEncoder.InputChannels
				+ "\",\"sample_rate\":\"" + opusEncoder.InputSamplingRate + "\",\"bit_rate\":\"" + opusEncoder.Bitrate
				+ "\",\"stream_name\":\"" + StreamName + "\"}" );
			wsTalnotra.SendText( "{\"cmd\":\"start_mic\",\"format\":\"ogg\",\"channels\":\"" + opusEncoder.InputChannels
				+ "\",\"sample_rate\":\"" + opusEncoder.InputSamplingRate + "\",\"bit_rate\":\"" + opusEncoder.Bitrate
				+ "\",\"stream_name\":" + JsonConvert.ToString( StreamName ?? "" ) + "}" );
			Logger.Log.Info("Login Successful");
		}

		/// <summary>
		/// Same as the overload above, but it first changes the encoder bitrate; Buffer keeps the
		/// size computed in ConnectStation.
		/// </summary>
		public void StartBroadcast( int nInputDevice, int nBitrate )
		{
			nLastPingTime = (int)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalSeconds;
			opusEncoder.Bitrate = nBitrate ;
			bBroadcasting	= true;
			
			waveIn = new WaveIn( WaveCallbackInfo.FunctionCallback() );
			waveIn.BufferMilliseconds	= nBufferMilliseconds;
			waveIn.DeviceNumber			= nInputDevice;
			waveIn.DataAvailable		+= WaveInDataAvailable;
			
			waveIn.WaveFormat			= new WaveFormat( nSampleRate, nSampleBits, nChannels );
			try
			{
				waveIn.StartRecording();
			}
			catch( Exception e )
			{
				waveIn.Dispose();
				waveIn = null;
				Console.WriteLine( e.Message );
				Logger.Log.Error( "Microphone access error", e );
				strTextError = String.Format( _T.Get( "Microphone access error" ) );
				StartReconnectTimer( nReconnectMinTimeout );
				// the server is not told of a start without a microphone
				return;
			}
			// Printed before the send, as in the overload above.
			Console.WriteLine( "{\"cmd\":\"start_mic\",\"format\":\"ogg\",\"channels\":\"" + opusEncoder.InputChannels
				+ "\",\"sample_rate\":\"" + opusEncoder.InputSamplingRate + "\",\"bit_rate\":\"" + opusEncoder.Bitrate
				+ "\",\"stream_name\":\"" + StreamName + "\"}" );
			wsTalnotra.SendText( "{\"cmd\":\"start_mic\",\"format\":\"ogg\",\"channels\":\"" + opusEncoder.InputChannels
				+ "\",\"sample_rate\":\"" + opusEncoder.InputSamplingRate + "\",\"bit_rate\":\"" + opusEncoder.Bitrate
				+ "\",\"stream_name\":" + JsonConvert.ToString( StreamName ?? "" ) + "}" );
			Logger.Log.Info("Login Successful");
		}

		/// <summary>
		/// Does nothing unless a broadcast is active. The capture device is always released here,
		/// but StopRecording is called first only when bStopRecording is set.
		/// </summary>
		public async Task StopBroadcast(bool bStopRecording = false)
		{
			if (!bBroadcasting)
			{
				return;
			}

			bBroadcasting = false;

			if (waveIn != null & bStopRecording)
				waveIn.StopRecording();
			Console.WriteLine("StopRecording");
			Logger.Log.Info("Stop Recording");

			if (waveIn != null)
				waveIn.Dispose();
			waveIn = null;
			// The pages still collected belong to this stream and go out before it ends.
			if (BufferDataSize > 0)
				wsTalnotra.SendBinary(new ArraySegment<byte>(Buffer, 0, BufferDataSize));
			wsTalnotra.SendText("{\"cmd\":\"stop_mic\"}");
			Console.WriteLine("{\"cmd\":\"stop_mic\"}");
			// A new Ogg stream with a fresh random serial, plus a cleared header flag, makes the
			// next start send its own header page.
			bOGGHeaderSent = false;

			oggStream = new OggStream(new Random().Next());
			BufferDataSize = 0;
		}


		/// <summary>
		/// Messages that fail to parse or have no cmd field are ignored, and so are unknown
		/// commands.
		/// </summary>
		protected async Task OnSocketMessage( String strMessage )
		{
			Console.WriteLine(strMessage);
			dynamic wsMessage = null;

			try
			{
				wsMessage = JsonConvert.DeserializeObject(strMessage);
			}
			catch( Exception e )
			{
				Logger.Log.Error( "OnSocketMessage", e );
				Console.WriteLine( "OnSocketMessage" + e.Message );
				return;
			}
			
			if( wsMessage == null || wsMessage.cmd == null )
			{
				return;
			}
			switch( (string)wsMessage.cmd )
			{
				case "redirect":
				{
					Logger.Log.Info( strMessage );
					// A redirect tears down the session, including recording, and schedules a
					// reconnect after the minimum timeout.
					DisconnectStation( true );
					StartReconnectTimer( nReconnectMinTimeout );
					break;
				}

				case "set_salt":
				{
					if( wsMessage.salt == null )
					{
						return;
					}
					Logger.Log.Debug( strMessage );
					OnLoginRequest( (String)wsMessage.salt );
					break;
				}

				case "login":
				{
					if( wsMessage.status == null )
					{
						return;
					}
					Logger.Log.Debug( strMessage );
					// Only the status "OK" marks the session as logged in; any other status is
					// logged and leaves it logged out.
					if( (string)wsMessage.status == "OK" )
					{
						bLoggedIn = true;
						
						Console.WriteLine("OnLoginSuccessful");
					
						if (OnEnabledButton != null)
							OnEnabledButton(this, new EventArgs());

						// When AI.GetRegValue("BroadcastStarted") returns "true", the form starts
						// broadcasting again right after login.
						if (AI.GetRegValue("BroadcastStarted") == "true")
						{
							broadcastForm.StartBroadcast();
						}

					}
					else
					{
						Logger.Log.Error( strMessage );
					}
					break;
				}

				case "start_stream":
				{
					Logger.Log.Debug( strMessage );
					Console.WriteLine("START STREAM STATUS " + wsMessage.status );
					// A refused stream records the status text from _T.Get as the error, tears
					// down the session and schedules a reconnect.
					if( wsMessage.status != "OK" )
					{
						String strStatus = (String)wsMessage.status;
						Console.WriteLine("Start stream failed, " + strStatus );
						Logger.Log.Error("Start stream failed, " + strStatus );
						strTextError = String.Format( _T.Get( strStatus ) );
						DisconnectStation( true );
						StartReconnectTimer( nReconnectMinTimeout );
					}
					else
					{
						Logger.Log.Info("Start stream OK");
					}
					break;
				}
				
				case "ping_on_receive":
				{
					nLastPingTime = (int)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalSeconds;
					break;
				}
			}
		}
		
		public bool IsBroadcasting()
		{
			return bBroadcasting;
		}
		
		public void SetWaveForm( WaveForm waveForm )
		{
			this.waveForm = waveForm;
		}
		
		/// <summary>
		/// Called from DisconnectStation; only the login flag is reset here.
		/// </summary>
		protected void OnSocketDisconnected()
		{
			bLoggedIn = false;			
		}
	}
}
