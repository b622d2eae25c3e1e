using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Drarivik.Setup;
using Drarivik.Update;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/SetupExample -- <new folder>");
    return 2;
}

// A test key; a real caller pins the publisher's public key and its https origins instead.
using var key = RSA.Create(2048);
var now = DateTimeOffset.UtcNow;
var served = Directory.CreateTempSubdirectory("setup-example-").FullName;
Directory.CreateDirectory(Path.Combine(served, "game"));
Directory.CreateDirectory(Path.Combine(served, "launcher"));

// The client: whole runtime files, published an hour ago, required now, expiring in three days. Listing
// Runtime/Core.dll means listing every startup dependency (all or none).
string[] runtime = ["Dreamer.exe", .. StartupDependencies.Paths];
var client = new Release(2, 1, ReleaseCodec.Beta, "Dreamer 1.0.0", now.AddHours(-1), now.AddHours(-1), now.AddHours(-1), now.AddDays(3),
    [.. runtime.Select(path => Publish("game", path, path + " 1.0.0"))], Version: "1.0.0", Purpose: ReleaseCodec.ClientPurpose, RuntimeFiles: runtime);
// The launcher: one whole file; a release without a runtime list is schema 1.
var launcher = new Release(1, 1, ReleaseCodec.Beta, "Launcher 1.0.0", now.AddHours(-1), now.AddHours(-1), now.AddHours(-1), now.AddDays(3),
    [Publish("launcher", LauncherHome.Filename, "Launcher 1.0.0")], Version: "1.0.0", Purpose: ReleaseCodec.LauncherPurpose);

File.WriteAllBytes(Path.Combine(served, "game", RuntimeIntegrity.ManifestName(ReleaseCodec.Beta, false)), ReleaseCodec.Sign(client, key));
// The install release describes the same client: same version, same files.
File.WriteAllBytes(Path.Combine(served, "game", "install.json"), ReleaseCodec.Sign(client with { Title = "Dreamer 1.0.0 install" }, key));
File.WriteAllBytes(Path.Combine(served, "launcher", "launcher.json"), ReleaseCodec.Sign(launcher, key));

// Serve the folder on 127.0.0.1 only; anything missing (such as transport.json) answers 404.
var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
var port = ((IPEndPoint)probe.LocalEndpoint).Port;
probe.Stop();
using var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{port}/");
http.Start();
_ = Task.Run(async () =>
{
    while (http.IsListening)
    {
        var context = await http.GetContextAsync();
        var path = Path.Combine(served, context.Request.Url!.AbsolutePath.TrimStart('/'));
        if (File.Exists(path)) await context.Response.OutputStream.WriteAsync(File.ReadAllBytes(path));
        else context.Response.StatusCode = 404;
        context.Response.Close();
    }
});

var trust = new SetupTrust(key.ExportSubjectPublicKeyInfoPem(), ReleaseCodec.Beta,
    new Uri($"http://127.0.0.1:{port}/game/"), new Uri($"http://127.0.0.1:{port}/launcher/"));
try
{
    var result = await new SetupSession(trust).RunAsync(Path.GetFullPath(args[0]), new Print(), CancellationToken.None);
    Console.WriteLine($"root:     {result.Root}");
    Console.WriteLine($"launcher: {result.LauncherPath}");
    Console.WriteLine($"version:  {result.Version}");
    return 0;
}
finally
{
    http.Stop();
    Directory.Delete(served, true);
}

UpdateFile Publish(string origin, string path, string text)
{
    var content = Encoding.UTF8.GetBytes(text);
    var hash = Convert.ToHexString(SHA256.HashData(content));
    File.WriteAllBytes(Path.Combine(served, origin, hash + ".drarivik0718"), content);
    return new UpdateFile(path, FileKind.File, null, 0, hash, content.Length, hash, content.Length);
}

// Reports in order, on the session's own thread; prints one line per step, not every fraction.
sealed class Print : IProgress<SetupProgress>
{
    string? last;
    public void Report(SetupProgress p)
    {
        if (p.Stage + " " + p.Detail == last) return;
        last = p.Stage + " " + p.Detail;
        Console.WriteLine($"{p.Fraction,5:P0}  {last}");
    }
}
