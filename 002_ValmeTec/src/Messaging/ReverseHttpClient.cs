/*
 * Runs a reverse HTTP channel over one TCP connection: the client sends an upgrade request, then
 * serves requests that the far end sends back over the same socket. The constructor connects at
 * once. Connect sends POST /reverse with PTTH/1.0 upgrade headers and, on a 101 reply, starts a
 * background reader. That reader parses each incoming request, raises MessageReceived with its
 * body and answers 200 OK; on a dropped connection it reconnects and hands over to a new reader.
 * Stop clears the shared flag, closes the socket and waits for the reader.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ValmeTec;

namespace Messaging
{
    internal class ReverseHttpClient
    {
        /// <summary>
        /// Replaced when the reader reconnects, so later reads and writes go through the new
        /// connection.
        /// </summary>
        private TcpClient _tcpClient;
        private readonly string _host;
        private readonly int _port;
        /// <summary>
        /// Cleared only by Stop; the reader loop and its reconnect path both check it before going
        /// on.
        /// </summary>
        private bool _isHttpStreamOpen;
        private Task _task;
        public event Action<string> MessageReceived;

        public ReverseHttpClient(string host, int port)
        {
            _host = host;
            _port = port;
            // The TcpClient(host, port) constructor connects synchronously, so a refused
            // connection throws from here.
            _tcpClient = new TcpClient(host, port);
            _isHttpStreamOpen = true;
        }

        public void Connect()
        {
            OpenReverseHttp();
        }

        private void OpenReverseHttp()
        {
            var request = new HttpRequest();
            request.MethodName = "POST";
            request.Path = "/reverse";

            request.Headers.Add("Upgrade", "PTTH/1.0");
            request.Headers.Add("Connection", "Upgrade");
            request.Headers.Add("X-Apple-Purpose", "event");
            
            WriteToStream(request);

            var receivedResponse = ReadFromStream();

            var response = new HttpResponse();
            response.Parse(receivedResponse);

            // Only 101 Switching Protocols means the far end accepted the upgrade; anything else
            // aborts before any reader starts.
            if (response.StatusCode != 101)
            {
                throw new Exception("Coud not start Reverse Http");
            }

            // _task holds the newest reader, which is the one Stop waits on.
            _task = Task.Run(() => ReverseHttpThread());
        }

        private void ReverseHttpThread()
        {
            while (true)
            {
                if (!_isHttpStreamOpen)
                    break;

                try
                {
                    var receivedMessage = ReadFromStream();

                    var request = new HttpRequest();
                    request.Parse(receivedMessage);

                    MessageReceived(request.Body);

                    var response = new HttpResponse();
                    response.StatusCode = 200;
                    response.StatusDescription = "OK";
                    WriteToStream(response);
                }
                catch (Exception)
                {
                    // Errors on a live socket are ignored and the loop reads again; only a lost
                    // connection while not stopping leads to a reconnect.
                    if (!_tcpClient.Connected && _isHttpStreamOpen)
                    {
                        // A dropped connection is opened anew; the reader it starts takes over.
                        try
                        {
                            _tcpClient = new TcpClient(_host, _port);
                            OpenReverseHttp();
                        }
                        catch (Exception e)
                        {
                            Devel.LogWarning(e, "Could not open the reverse HTTP connection again.");
                        }
                        // This loop ends whether or not the reconnect worked, so the old reader
                        // does not run on beside the new one.
                        break;
                    }
                }
                System.Threading.Thread.Sleep(50);
            }

            Devel.LogInfo("Reverse HTTP Connection Closed.");
        }

        public void Stop()
        {
            _isHttpStreamOpen = false;
            if (_task != null) {
                try
                {
                    _tcpClient.Close();
                }
                catch (Exception)
                {
                }

                // Waits at most ten seconds; if the reader has not ended by then, it is simply no
                // longer tracked.
                _task.Wait(TimeSpan.FromSeconds(10));
                _task = null;
            }
        }

        private void WriteToStream(HttpMessage message)
        {
            var stream = _tcpClient.GetStream();
            var messageText = message.Serialize();
            byte[] bytes = new System.Text.ASCIIEncoding().GetBytes(messageText);

            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Static, so reads by all instances run one at a time.
        /// </summary>
        public static object syncLock = new object();

        // The head has ended, and so has the body its Content-Length gives.
        private static bool IsWholeMessage(string message)
        {
            int headEnd = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headEnd < 0)
                return false;
            var length = Regex.Match(message.Substring(0, headEnd), @"Content-Length:\s*(\d+)", RegexOptions.IgnoreCase);
            // Bytes after the blank line are counted against Content-Length: with the head ending
            // at index 40 in a 50-character message, 50 - 40 - 4 = 6 body bytes, enough for
            // Content-Length: 6. Without that header the head alone completes the message.
            return !length.Success || Encoding.ASCII.GetByteCount(message) - headEnd - 4 >= int.Parse(length.Groups[1].Value);
        }

        private string ReadFromStream()
        {
            var stream = _tcpClient.GetStream();
            var receivedBytes = new byte[1024];
            var stringBuilder = new StringBuilder();

            // Polls every 50 ms, with no timeout, until the first bytes arrive.
            while (!stream.DataAvailable)
            {
                System.Threading.Thread.Sleep(50);
            }
            try
            {
                System.Threading.Monitor.Enter(syncLock);

                // A message can arrive in several parts: read on until all of it is in.
                while (true)
                {
                    while (stream.DataAvailable)
                    {
                        var bytesReceived = stream.Read(receivedBytes, 0, receivedBytes.Length);

                        // ASCII decoding maps each byte to one character, so the text length
                        // matches the byte count IsWholeMessage measures.
                        stringBuilder.Append(Encoding.ASCII.GetString(receivedBytes, 0, bytesReceived));
                    }
                    if (IsWholeMessage(stringBuilder.ToString()))
                        break;
                    System.Threading.Thread.Sleep(50);
                }

                return stringBuilder.ToString();
            }
            finally
            {
                System.Threading.Monitor.Exit(syncLock);
            }
        }
    }
}
