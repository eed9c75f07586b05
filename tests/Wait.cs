/*
 * Test helpers that poll a condition every 250 ms until a deadline, and get an unused loopback TCP
 * port from the OS.
 */
using System.Net;
using System.Net.Sockets;

static class Wait
{
    /// <summary>Polls the condition for up to the given seconds.</summary>
    public static async Task<bool> UntilAsync(Func<bool> condition, int seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(250))
            if (condition()) return true;
        // A final check after the deadline, so a condition met during the last delay still counts.
        return condition();
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
