using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace babgVant.DvrmsToolbox.Shared
{
    /// <summary>
    /// Asks the remote processing service on another machine to process a file. One request a
    /// line over TCP: "PROCESS" and the input, output and profile names, tab-separated; the
    /// service answers "OK" or "ERROR" and a reason.
    /// </summary>
    public class RemoteServicesClient : IDisposable
    {
        private TcpClient _client;
        private int _timeout;

        /// <summary>
        /// secure is not offered by the service and must be false; timeout is in seconds and
        /// bounds the connection and each answer.
        /// </summary>
        public RemoteServicesClient(string host, int port, bool secure, int timeout)
        {
            if (secure)
                throw new NotSupportedException("The remote service takes no secure connection");
            _timeout = timeout * 1000;
            _client = new TcpClient();
            IAsyncResult ar = _client.BeginConnect(host, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(_timeout))
            {
                _client.Close();
                throw new TimeoutException(string.Format("No answer from {0}:{1}", host, port));
            }
            _client.EndConnect(ar);
            _client.ReceiveTimeout = _timeout;
            _client.SendTimeout = _timeout;
        }

        /// <summary>
        /// Throws when the service refuses the request.
        /// </summary>
        public void ProcessFile(string inputFile, string outputFile, string profile)
        {
            NetworkStream stream = _client.GetStream();
            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Write("PROCESS\t{0}\t{1}\t{2}\n", inputFile, outputFile, profile);
            writer.Flush();
            string answer = new StreamReader(stream, Encoding.UTF8).ReadLine();
            if (answer == null || !answer.StartsWith("OK"))
                throw new IOException("The remote service refused the request: " + answer);
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
