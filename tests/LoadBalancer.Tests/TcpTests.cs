/*
 * Tests the TCP side with no monitoring started: each command's answer line over real sockets, and
 * that a port already in use leaves the server closed.
 */
using LoadBalancer.Tcp;
using System.Net;
using System.Net.Sockets;

namespace LoadBalancer.Tests
{
    public class TcpTests
    {
        [Fact]
        public void AnswersEachClientOverARealSocket()
        {
            using var balancer = new Balancer();
            var service = balancer.Open();
            using var first = new Client(balancer.Port);
            using var second = new Client(balancer.Port);

            // Each client is greeted on connect, before it sends anything.
            Assert.Equal("200 WELCOME\r\n", first.Welcome);
            Assert.Equal("200 WELCOME\r\n", second.Welcome);
            Assert.Equal("PONG\r\n", first.Ask("PING"));
            // Before RELOADCFG there is no data, so each data command answers BLACKOUT with its
            // own code.
            Assert.Equal("230 BLACKOUT\r\n", second.Ask("STATUS"));
            Assert.Equal("210 BLACKOUT\r\n", first.Ask("GETOPTIMAL"));
            Assert.Equal("220 BLACKOUT\r\n", second.Ask("GETDATA"));
            Assert.Equal("220 Ok\r\n", first.Ask("CLOSE"));
            Assert.Equal("400 Unknown Command\r\n", second.Ask("HELLO"));
            Assert.Equal("400 Unknown Command\r\n", first.Ask(""));

            service.Dispose();
            // Disposing the service closes the listening port.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", balancer.Port));
        }

        [Fact]
        public void PortTakenRaisesOnErrorAndStaysClosed()
        {
            // Port 0 lets the system pick a free port, which this listener then holds.
            var taken = new TcpListener(IPAddress.Any, 0);
            taken.Start();
            var tcpServer = new TcpServer { Port = ((IPEndPoint)taken.LocalEndpoint).Port };
            string? error = null;
            tcpServer.OnError += (_, message) => error = message;

            tcpServer.Open();

            Assert.False(tcpServer.IsOpen);
            Assert.NotNull(error);
            taken.Stop();
        }
    }
}
