/*
 * Checks that Start, given a licence that the licence server refuses, asks the host to stop and
 * never opens the TCP port.
 */
using LoadBalancer.Services.Balancing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Net.Sockets;

namespace LoadBalancer.Tests
{
    public class StartTests
    {
        [Fact]
        public void RefusedLicenceStopsTheApplicationBeforeThePortOpens()
        {
            using var balancer = new Balancer();

            balancer.Host.Services.GetRequiredService<BalancingService>().Start();

            Assert.True(balancer.Host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
            // The port was free when Balancer picked it, so a refused connection shows that
            // nothing listens there.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", balancer.Port));
        }
    }
}
