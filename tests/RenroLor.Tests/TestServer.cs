using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace RenroLor.Tests;

/// <summary>The stand-in online service, started on a free loopback port for one test.</summary>
public sealed class TestServer : IDisposable
{
    private readonly Process _process;

    public TestServer(params string[] extra)
    {
        // Binding to port 0 lets the OS pick a free port, which is read and then released for the
        // server to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        // Walks up from the test output folder to the server's build output, using the name of the
        // folder above the output folder, such as Debug.
        var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/server/bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/renrolor-server.dll"));
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--port", port.ToString(), .. extra]) { RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        // Polls /v1/credits up to 100 times, 100 ms apart, which is about 10 s. Connection
        // failures surface through .Result as AggregateException and are retried.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                http.GetAsync(Url + "/v1/credits").Result.EnsureSuccessStatusCode();
                return;
            }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("The stand-in server didn't start.");
    }

    public string Url { get; }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
