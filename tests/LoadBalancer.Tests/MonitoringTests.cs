/*
 * Drives BalancingService end to end over a real socket. Each test sets the JSON that the COD
 * service and the trackers answer with, sends RELOADCFG to start monitoring, and polls GETDATA
 * until the rows reach the expected state. It then checks each server's LoadValue, looked up by
 * host; host 127.0.0.n is also the key of that server's tracker answer.
 */
using LoadBalancer.Models;
using LoadTracker.Models;
using System.Text.Json;

namespace LoadBalancer.Tests
{
    public class MonitoringTests
    {
        private static SrvConnectionInfo Server(int n, int weight = 1, bool enabled = true) =>
            new() { Host = $"127.0.0.{n}", Value = $"app{n}", Weight = weight, Enabled = enabled };

        private static Dictionary<string, JsonElement> ByHost(JsonElement[] rows) =>
            rows.ToDictionary(x => x.GetProperty("Connection").GetProperty("Host").GetString()!);

        private static double LoadValue(JsonElement row) => row.GetProperty("LoadValue").GetDouble();

        [Fact]
        public void PollsTheTrackersAndScoresEveryServer()
        {
            using var balancer = new Balancer(Server(1), Server(2), Server(3));
            balancer.Answers.Json["127.0.0.1"] = new TrackData { CPUUsedPercent = 50, TotalMemory = 100, AvailableMemory = 50, ReferenceCount = 1, ResponseTime = 10, WelletecAppMemorySize = 100, IsAnswer = true };
            balancer.Answers.Json["127.0.0.2"] = new TrackData { CPUUsedPercent = 100, TotalMemory = 100, AvailableMemory = 0, ReferenceCount = 3, ResponseTime = 30, WelletecAppMemorySize = 300, IsAnswer = true };
            balancer.Answers.Json["127.0.0.3"] = new TrackData { CPUUsedPercent = 10, TotalMemory = 200, AvailableMemory = 150, IsAnswer = true };
            balancer.Open();
            using var client = new Client(balancer.Port);

            Assert.Equal("220 Ok\r\n", client.Ask("RELOADCFG"));
            // Rows score 999 until their tracker has been polled, so the wait ends only when all
            // three carry real scores.
            var rows = ByHost(client.Snapshot(rows => rows.Length == 3 && rows.All(x => LoadValue(x) < 999)));

            // A fifth of each share: CPU, used memory, and the server's part of all references,
            // response time and application memory.
            Assert.Equal(0.2 * (0.5 + 0.5 + 0.25 + 0.25 + 0.25), LoadValue(rows["127.0.0.1"]), 4);
            // Server 2 has 100% CPU, all of its memory used, 3 of the 4 references, 30 of the 40
            // ms response time and 300 of the 400 units of application memory.
            Assert.Equal(0.2 * (1 + 1 + 0.75 + 0.75 + 0.75), LoadValue(rows["127.0.0.2"]), 4);
            // Server 3 has no references, response time or application memory, so those three
            // shares are zero.
            Assert.Equal(0.2 * (0.1 + 0.25), LoadValue(rows["127.0.0.3"]), 4);
        }

        [Fact]
        public void UnusableServersScore999AndWeightDividesTheScore()
        {
            var data = new TrackData { CPUUsedPercent = 50, TotalMemory = 100, AvailableMemory = 50, IsAnswer = true };
            // Seven servers, one for each way a score can come out; server 4 gets no tracker
            // answer, so its tracker returns 503.
            using var balancer = new Balancer(Server(1), Server(2, weight: 2), Server(3, enabled: false), Server(4), Server(5), Server(6, weight: 0), Server(7));
            balancer.Answers.Json["127.0.0.1"] = data;
            balancer.Answers.Json["127.0.0.2"] = data;
            balancer.Answers.Json["127.0.0.3"] = data;
            balancer.Answers.Json["127.0.0.5"] = data with { IsAnswer = false };
            balancer.Answers.Json["127.0.0.6"] = data;
            balancer.Answers.Json["127.0.0.7"] = data with { TotalMemory = 0 };
            balancer.Open();
            using var client = new Client(balancer.Port);

            client.Ask("RELOADCFG");
            // Only servers 1, 2 and 7 end below 999, so the wait stops once all three have been
            // scored.
            var rows = ByHost(client.Snapshot(rows => rows.Length == 7 && rows.Count(x => LoadValue(x) < 999) == 3));

            // 0.2 times (0.5 CPU + 0.5 used memory); the other shares are zero because every total
            // behind them is zero.
            Assert.Equal(0.2, LoadValue(rows["127.0.0.1"]), 4);
            // The same data as server 1, divided by its weight of 2.
            Assert.Equal(0.1, LoadValue(rows["127.0.0.2"]), 4);
            Assert.Equal(999, LoadValue(rows["127.0.0.3"]));
            Assert.False(rows["127.0.0.4"].GetProperty("IsOn").GetBoolean());
            Assert.Equal(999, LoadValue(rows["127.0.0.4"]));
            Assert.Equal(999, LoadValue(rows["127.0.0.5"]));
            // A weight of 0 makes the server unusable; a total memory of 0 gives no memory share.
            Assert.Equal(999, LoadValue(rows["127.0.0.6"]));
            // Only the CPU share remains: 0.2 times 0.5.
            Assert.Equal(0.1, LoadValue(rows["127.0.0.7"]), 4);
        }

        [Fact]
        public void StopEndsAPassThatWasWaitingToStart()
        {
            using var balancer = new Balancer();
            var logger = new HeldMonitoring();
            // The held logger replaces the host's, so the first pass blocks before it takes its
            // lock.
            var service = balancer.Open(logger);
            using var client = new Client(balancer.Port);
            client.Ask("RELOADCFG");
            Assert.True(logger.Entered.Wait(5000));

            // Stop runs while that pass waits; releasing the pass afterwards must not let another
            // one begin.
            service.Stop();
            logger.Release.Set();

            Thread.Sleep(500);
            // At a 50 ms interval, about ten passes would begin in 500 ms if monitoring had kept
            // running.
            Assert.Equal(1, logger.Passes);
        }

        [Fact]
        public void ReloadReplacesTheServerList()
        {
            using var balancer = new Balancer(Server(1), Server(2));
            balancer.Open();
            using var client = new Client(balancer.Port);
            client.Ask("RELOADCFG");
            Assert.Equal(2, client.Snapshot(rows => rows.Length == 2).Length);

            // The COD service now lists only server 3; no server here has a tracker answer, so
            // rows stay at 999 but are still listed.
            balancer.Answers.Json["cod"] = balancer.Cod(Server(3));
            Assert.Equal("220 Ok\r\n", client.Ask("RELOADCFG"));

            var rows = client.Snapshot(rows => rows.Length == 1);
            Assert.Equal(["127.0.0.3"], ByHost(rows).Keys);
        }
    }
}
