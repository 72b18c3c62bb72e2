using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ValmeTec;

namespace Messaging
{
    internal class ReverseHttpClient
    {
        private TcpClient _tcpClient;
        private bool _isHttpStreamOpen;
        private Task _task;
        public event Action<string> MessageReceived;

        public ReverseHttpClient(string host, int port)
        {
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

            if (response.StatusCode != 101)
            {
                throw new Exception("Coud not start Reverse Http");
            }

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
                    if (!_tcpClient.Connected && _isHttpStreamOpen)
                    {
                        OpenReverseHttp();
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

        public static object syncLock = new object();

        private string ReadFromStream()
        {
            var stream = _tcpClient.GetStream();
            var receivedBytes = new byte[1024];
            var stringBuilder = new StringBuilder();

            while (!stream.DataAvailable)
            {
                System.Threading.Thread.Sleep(50);
            }
            try
            {
                System.Threading.Monitor.Enter(syncLock);

                while (stream.DataAvailable)
                {
                    var bytesReceived = stream.Read(receivedBytes, 0, receivedBytes.Length);

                    stringBuilder.Append(Encoding.ASCII.GetString(receivedBytes, 0, bytesReceived));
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
