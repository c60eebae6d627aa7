/*
 * Starts two Node object-store servers for the tiering tests and stops them afterwards. The
 * constructor finds the stubs/object-stores folder by walking up from the test binaries, then
 * starts each script on its own loopback port. It returns an endpoint only once that port accepts
 * a TCP connection. Every started process is recorded so that Dispose can kill its whole process
 * tree and delete the temporary S3 data folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SelroRo.Storage.Tests;

/// <summary>
/// Starts s3rver and the GCS stand-in from stubs/object-stores on 127.0.0.1 with free ports, and
/// stops them when the tests are done.
/// </summary>
public sealed class ObjectStoreServers : IDisposable
{
    public const string Bucket = "selroro";
    public const string GcsToken = "test-token";

    /// <summary>
    /// Each process is added right after it starts, so Dispose reaches every server that was
    /// launched.
    /// </summary>
    private readonly List<Process> _servers = [];

    public ObjectStoreServers()
    {
        var stubs = FindStubs();
        // A fresh temporary folder per fixture; the S3 server keeps its objects here, and
        // TieringTests looks inside it to confirm that uploads landed.
        S3Directory = Path.Combine(Path.GetTempPath(), "selroro-s3rver-" + Guid.NewGuid().ToString("N"));
        // The bucket is created at startup by --configure-bucket, so tests can write to it
        // straight away.
        S3Endpoint = Start(stubs, "node_modules/s3rver/bin/s3rver.js", port => ["--address", "127.0.0.1", "--port", port, "--directory", S3Directory, "--configure-bucket", Bucket, "--silent"]);
        GcsEndpoint = Start(stubs, "gcs-server.js", port => ["--port", port, "--token", GcsToken]);
    }

    public Uri S3Endpoint { get; }

    public string S3Directory { get; }

    public Uri GcsEndpoint { get; }

    public void Dispose()
    {
        foreach (var server in _servers)
        {
            // Killing the whole tree also stops any child processes that node started, not just
            // node itself.
            server.Kill(entireProcessTree: true);
            server.WaitForExit();
            server.Dispose();
        }

        // An IOException during cleanup is ignored so that deleting the temporary folder cannot
        // fail the test run.
        try { Directory.Delete(S3Directory, recursive: true); }
        catch (IOException) { }
    }

    private Uri Start(string stubs, string script, Func<string, string[]> arguments)
    {
        var path = Path.Combine(stubs, script);
        // Fails with a setup hint when the npm dependencies have not been installed.
        Assert.True(File.Exists(path), $"{path} is missing: run 'npm ci --prefix stubs/object-stores' first.");
        // Binding to port 0 makes the OS pick a free port; the listener is stopped right away so
        // node can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new ProcessStartInfo("node") { WorkingDirectory = stubs, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(path);
        foreach (var argument in arguments(port.ToString())) start.ArgumentList.Add(argument);
        var server = Process.Start(start)!;
        // The output and error streams are read and thrown away, so the redirected pipes are
        // drained and never fill up and block the server.
        server.OutputDataReceived += (_, _) => { };
        server.ErrorDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        _servers.Add(server);
        // Readiness loop: it tries to connect every 100 ms for up to 30 s. The exception filter
        // stops retrying once the deadline passes or the process exits, and the SocketException
        // then fails the test.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return new Uri($"http://127.0.0.1:{port}");
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !server.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    private static string FindStubs()
    {
        // Walks from the binaries folder up to the filesystem root and takes the first ancestor
        // that contains stubs/object-stores.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            var stubs = Path.Combine(folder.FullName, "stubs", "object-stores");
            if (Directory.Exists(stubs)) return stubs;
        }

        throw new DirectoryNotFoundException("stubs/object-stores was not found above the test folder.");
    }
}
