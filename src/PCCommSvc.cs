using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

namespace Jallero.HandySafe.WP7CommSvc
{
    /// <summary>
    /// Handles a request that the desktop sent.
    /// </summary>
    public delegate void RequestReceived(object sender, RequestReceivedEventArgs e);

    /// <summary>
    /// A request read from a desktop connection.
    /// </summary>
    public class RequestReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// The request that was read.
        /// </summary>
        public Request Request { get; set; }

        /// <summary>
        /// The connection's Socket, on which the responses go back.
        /// </summary>
        public object Channel { get; set; }
    }

    /// <summary>
    /// The TCP server for the desktop program: one JSON request a line in, one JSON response a line out.
    /// </summary>
    public class PCCommSvc
    {
        #region Fields
        readonly int _port;
        TcpListener _listener;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates the server for the port.
        /// </summary>
        public PCCommSvc(int port)
        {
            _port = port;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Raised on the connection's thread for each request read.
        /// </summary>
        public event RequestReceived RequestReceived;

        /// <summary>
        /// Listens on 127.0.0.1 at the port and accepts connections on a background thread.
        /// </summary>
        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _port);
            _listener.Start();
            StartThread(AcceptConnections, _listener);
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
        }

        /// <summary>
        /// Writes the response to the connection as one JSON line.
        /// </summary>
        public void SendResponse(Socket sock, Response response)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(Response)).WriteObject(stream, response);
                stream.WriteByte((byte)'\n');
                sock.Send(stream.ToArray());
            }
        }
        #endregion

        #region Non-public methods
        static void StartThread(ParameterizedThreadStart start, object parameter)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start(parameter);
        }

        void AcceptConnections(object listener)
        {
            try
            {
                while (true)
                {
                    StartThread(ServeConnection, ((TcpListener)listener).AcceptSocket());
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        void ServeConnection(object channel)
        {
            Socket sock = (Socket)channel;
            try
            {
                using (StreamReader reader = new StreamReader(new NetworkStream(sock, true), new UTF8Encoding(false)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Request request = (Request)new DataContractJsonSerializer(typeof(Request)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(line)));
                        RequestReceived(this, new RequestReceivedEventArgs() { Request = request, Channel = sock });
                    }
                }
            }
            catch (Exception)
            {
                // A line that is not a request, or a broken connection, ends this connection only.
                sock.Close();
            }
        }
        #endregion
    }
}
