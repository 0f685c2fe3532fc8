/*
 * Wraps one ClientWebSocket for text messaging. Connect awaits the handshake and then starts a
 * receive loop it does not await. The loop joins frames into whole UTF-8 messages and awaits
 * onMessage for each before reading the next, so handlers never overlap. As the loop exits,
 * through a close frame, an error or Dispose, it calls onDisconnect. Sends from any thread go
 * through a one-slot semaphore and block until the frame is out.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Broadcaster
{
    /* обёртка над ClientWebSocket: цикл приёма текстовых сообщений и отправка по одной */
    public class WebSoketWrapper : IDisposable
    {
        /// <summary>
        /// Longer messages arrive in several chunks of this size and are appended together.
        /// </summary>
        protected const int nReceiveChunkSize = 1024;

        protected ClientWebSocket ws;
        protected Func<string, Task> onMessage;
        protected Action onDisconnect;
        protected CancellationTokenSource cts;
        /// <summary>
        /// ClientWebSocket allows only one send in progress at a time, so Send holds this slot for
        /// the whole send.
        /// </summary>
        protected SemaphoreSlim sendLock;

        public WebSoketWrapper(Func<string, Task> onMessage, Action onDisconnect = null)
        {
            this.onMessage = onMessage;
            this.onDisconnect = onDisconnect;
            ws = new ClientWebSocket();
            cts = new CancellationTokenSource();
            sendLock = new SemaphoreSlim(1, 1);
        }

        /* соединяется и запускает цикл приёма */
        public async Task Connect(Uri uri)
        {
            await ws.ConnectAsync(uri, cts.Token);
            // Connect returns as soon as the socket is open; the loop handles its own exceptions.
            Task.Run(ReceiveLoop);
        }

        protected async Task ReceiveLoop()
        {
            byte[] buffer = new byte[nReceiveChunkSize];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    StringBuilder sbMessage = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                        // On a close frame, the loop answers with its own close and leaves the
                        // inner loop. The socket is then no longer Open, so the outer loop ends
                        // without dispatching anything.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            break;
                        }
                        sbMessage.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                    while (!result.EndOfMessage);

                    // Binary messages are read in full and then dropped.
                    if (result.MessageType == WebSocketMessageType.Text)
                        await onMessage(sbMessage.ToString());
                }
            }
            catch (Exception e)
            {
                // Cancellation from Dispose is an expected way out, so it is not logged.
                if (!cts.IsCancellationRequested)
                    Logger.Log.Warn("WebSocket receive: ", e);
            }
            onDisconnect?.Invoke();
        }

        public void SendText(string strMessage)
        {
            Send(new ArraySegment<byte>(Encoding.UTF8.GetBytes(strMessage)), WebSocketMessageType.Text);
        }

        public void SendBinary(ArraySegment<byte> data)
        {
            Send(data, WebSocketMessageType.Binary);
        }

        /* отправка завершается до возврата, так что ошибки видны вызывающему */
        protected void Send(ArraySegment<byte> data, WebSocketMessageType type)
        {
            sendLock.Wait();
            try
            {
                // Wait blocks the calling thread and wraps any fault in an AggregateException.
                ws.SendAsync(data, type, true, cts.Token).Wait();
            }
            catch (Exception e)
            {
                // the cause stays the base exception, which BroadcastManager logs
                throw new IOException("WebSocket send failed", new WebSocketException("WebSocket send failed", e.GetBaseException()));
            }
            finally
            {
                sendLock.Release();
            }
        }

        public bool ReadyState()
        {
            // Connecting, CloseSent, CloseReceived, Closed and Aborted all give false.
            return ws.State == WebSocketState.Open;
        }

        public void CloseOutput()
        {
            // Sends the close frame and blocks until it is out. The receive loop ends once the
            // peer's close arrives.
            ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
        }

        public void Dispose()
        {
            // Cancelling first ends any pending ReceiveAsync, so the loop exits as a cancellation
            // instead of as a logged error.
            cts.Cancel();
            ws.Dispose();
        }
    }
}
