using System.Net;
using System.Net.Sockets;
using System.Text;
using GSPROController.Stubs;

namespace GSPROController.Tests;

/// <summary>
/// A temporary home, plus the Firestore stand-in on a free loopback port with FirebaseService
/// pointed at it through FIRESTORE_EMULATOR_HOST.
/// </summary>
public sealed class StandInFirestore : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor sets the variable, so this captures the outer
    /// value, possibly null, for Dispose to put back.
    /// </summary>
    private readonly string? _previousHost = Environment.GetEnvironmentVariable("FIRESTORE_EMULATOR_HOST");

    public TempHome Home { get; } = new();
    public int Port { get; } = FreePort();
    public string Downloads { get; }
    public FirestoreStandIn Server { get; }

    public StandInFirestore()
    {
        Downloads = Directory.CreateDirectory(Home.Path("downloads")).FullName;
        Server = new FirestoreStandIn(Port, Downloads);
        Server.Start();
        Environment.SetEnvironmentVariable("FIRESTORE_EMULATOR_HOST", $"127.0.0.1:{Port}");
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public string DownloadUrl(string file) => $"http://127.0.0.1:{Port}/downloads/{file}";

    /// <summary>Writes releases/latest as the release process would.</summary>
    public async Task SetReleaseAsync(string appVersion, string appDownloadUrl, string firmwareVersion = "2.8.0-PM", string firmwareUrl = "")
    {
        // Wraps a value in Firestore's typed string form. The value is inserted as is, so the C#
        // text "\\n" in the release notes reaches the JSON as the escape \n and comes back as a
        // real newline.
        string Text(string value) => $"{{\"stringValue\":\"{value}\"}}";
        var body = $"{{\"fields\":{{\"appVersion\":{Text(appVersion)},\"appDownloadUrl\":{Text(appDownloadUrl)},"
            + $"\"firmwareVersion\":{Text(firmwareVersion)},\"firmwareUrl\":{Text(firmwareUrl)},\"releaseNotes\":{Text("Faster connect\\nNew templates")}}}}}";
        using var client = new HttpClient();
        var response = await client.PatchAsync(
            $"http://127.0.0.1:{Port}/v1/projects/example-project/databases/(default)/documents/releases/latest",
            new StringContent(body, Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("FIRESTORE_EMULATOR_HOST", _previousHost);
        Server.Dispose();
        Home.Dispose();
    }
}
