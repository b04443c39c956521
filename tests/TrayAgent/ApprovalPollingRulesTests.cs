using System.Net;
using System.Net.Sockets;
using System.Text;
using NorvaNo.Core;

namespace NorvaNo.Tests.TrayAgent;

public sealed class ApprovalPollingRulesTests
{
    /// <summary>A gateway slower than the 3 s interval sees one poll at a time, not a pile-up.</summary>
    [Fact]
    public async Task A_poll_slower_than_the_interval_is_not_overlapped_by_the_next_tick()
    {
        // Binding port 0 lets the OS pick a free port. The probe stops right away so HttpListener
        // can take the same port on localhost.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var gateway = new HttpListener { Prefixes = { $"http://localhost:{port}/" } };
        gateway.Start();
        int inFlight = 0, most = 0;
        _ = Task.Run(async () =>
        {
            while (gateway.IsListening)
            {
                var context = await gateway.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    lock (gateway) most = Math.Max(most, ++inFlight);
                    // Each reply is held 7 s, over two 3 s intervals. Within the 9 s window, ticks
                    // at 3 s and 6 s would add a second request if polls could overlap.
                    await Task.Delay(TimeSpan.FromSeconds(7));
                    lock (gateway) inFlight--;
                    context.Response.Close(Encoding.UTF8.GetBytes("[]"), willBlock: false);
                });
            }
        });

        using (new ApprovalPollingService("admin-key", port))
            await Task.Delay(TimeSpan.FromSeconds(9));

        // most records the peak number of requests open at once.
        Assert.Equal(1, most);
    }
}
