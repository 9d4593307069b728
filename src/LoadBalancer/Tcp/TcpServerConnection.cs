using System.Net.Sockets;

namespace LoadBalancer.Tcp
{
    /// <summary>
    /// One accepted client of a TcpServer.
    /// </summary>
    public class TcpServerConnection
    {
        private readonly TcpServer _server;

        public TcpServerConnection(TcpServer server, TcpClient socket)
        {
            _server = server;
            Socket = socket;
        }

        public TcpClient Socket { get; }

        /// <summary>
        /// Writes the text in the server's encoding.
        /// </summary>
        public void SendData(string text)
        {
            var bytes = _server.Encoding.GetBytes(text);
            Socket.GetStream().Write(bytes, 0, bytes.Length);
        }
    }
}
