/*
 * Runs a polling TCP listener. Open binds the port and starts a background thread whose loop
 * accepts every pending client, checks each tracked connection for waiting bytes or a closed peer,
 * and sleeps 10 ms. All outcomes reach the owner through events, and the owner's OnData handler
 * must read the waiting bytes itself. The connection list is shared by that thread and Close, so
 * every access takes its lock, and the loop ends once Close clears IsOpen.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LoadBalancer.Tcp
{
    /// <summary>
    /// Listens on Port on every address and, on one background thread, accepts clients and
    /// watches them: a connection with bytes waiting raises OnData, and its handler reads them
    /// from the socket; one that its client has closed is dropped.
    /// </summary>
    public class TcpServer
    {
        /// <summary>
        /// Guarded by its own lock; the loop works on a copy so that event handlers run outside the
        /// lock.
        /// </summary>
        private readonly List<TcpServerConnection> _connections = [];
        private TcpListener? _listener;

        public int Port { get; set; }
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public bool IsOpen { get; private set; }

        public event Action<TcpServerConnection>? OnAccept;
        public event Action<TcpServer>? OnChange;
        public event Action<TcpServerConnection>? OnClose;
        public event Action<TcpServerConnection>? OnData;
        public event Action<TcpServer, string>? OnError;

        /// <summary>
        /// A port that can't be opened raises OnError and leaves IsOpen false.
        /// </summary>
        public void Open()
        {
            var listener = new TcpListener(IPAddress.Any, Port);

            try
            {
                // Only a SocketException from binding is caught; the thread is not started, so
                // nothing runs after a failed open.
                listener.Start();
            }
            catch (SocketException ex)
            {
                OnError?.Invoke(this, ex.Message);
                return;
            }

            _listener = listener;
            IsOpen = true;
            // Background, so the thread does not keep the process alive.
            new Thread(() => Execute(listener)) { Name = "TcpServer", IsBackground = true }.Start();
        }

        public void Close()
        {
            IsOpen = false;
            _listener?.Stop();

            lock (_connections)
            {
                foreach (var connection in _connections)
                {
                    connection.Socket.Close();
                }
                _connections.Clear();
            }
        }

        public void Send(TcpServerConnection connection, string text)
        {
            connection.SendData(text);
        }

        private void Execute(TcpListener listener)
        {
            while (IsOpen)
            {
                try
                {
                    // Pending does not block, so the loop goes on to watch the connections when no
                    // one is connecting.
                    while (listener.Pending())
                    {
                        var connection = new TcpServerConnection(this, listener.AcceptTcpClient());
                        lock (_connections)
                        {
                            _connections.Add(connection);
                        }
                        OnAccept?.Invoke(connection);
                        OnChange?.Invoke(this);
                    }
                }
                catch (Exception ex)
                {
                    // After Close stops the listener, the throw from Pending or the accept is
                    // expected and raises no error.
                    if (IsOpen)
                    {
                        OnError?.Invoke(this, ex.Message);
                    }
                }

                TcpServerConnection[] connections;
                lock (_connections)
                {
                    connections = _connections.ToArray();
                }

                foreach (var connection in connections)
                {
                    Watch(connection);
                }

                Thread.Sleep(10);
            }
        }

        private void Watch(TcpServerConnection connection)
        {
            try
            {
                // Bytes that the OnData handler leaves unread raise it again on the next pass, 10
                // ms later.
                if (connection.Socket.Available > 0)
                {
                    OnData?.Invoke(connection);
                    return;
                }

                // Readable with nothing to read: the client has closed the connection.
                if (!connection.Socket.Client.Poll(0, SelectMode.SelectRead))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // Once Close has run, a socket failure is expected and nothing is raised; while
                // the server is open, the error is raised and the connection falls through to be
                // dropped.
                if (!IsOpen)
                {
                    return;
                }
                OnError?.Invoke(this, ex.Message);
            }

            lock (_connections)
            {
                // False when Close has already cleared the list, so the socket is not closed a
                // second time and OnClose is not raised.
                if (!_connections.Remove(connection))
                {
                    return;
                }
            }
            connection.Socket.Close();
            OnClose?.Invoke(connection);
            OnChange?.Invoke(this);
        }
    }
}
