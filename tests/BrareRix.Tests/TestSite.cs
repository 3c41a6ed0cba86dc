using System.Net;
using System.Net.Sockets;
using CdnStub;

namespace BrareRix.Tests;

/// <summary>IUi that records messages and answers prompts from a queue.</summary>
internal sealed class RecordingUi : IUi
{
    public bool Interactive { get; set; }
    public Queue<string> Answers { get; } = new();
    public List<string> Lines { get; } = new();
    public void Info(string msg) => Lines.Add(msg);
    public void Warn(string msg) => Lines.Add("AVISO: " + msg);
    public void Error(string msg) => Lines.Add("ERRO: " + msg);
    public string Ask(string prompt, bool secret) => Answers.TryDequeue(out var a) ? a : null!;
    public void Progress(ProgressSnapshot s) { }
    public void ProgressDone() { }
}

/// <summary>A temporary game folder and a CDN stand-in serving builds published from file lists.</summary>
internal sealed class TestSite : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("brarerix-").FullName;
    public string Install => Path.Combine(Root, "game");
    public string CdnDir => Path.Combine(Root, "cdn");
    public string CredPath => Path.Combine(Root, "cred", "updater.cred");
    public RecordingUi Ui { get; } = new();
    public List<LaunchRequest> Launches { get; } = new();
    public Updater? Last { get; private set; }
    private readonly int _port;
    private StubServer? _server;

    public TestSite(bool withIni = true)
    {
        Directory.CreateDirectory(Install);
        if (withIni) File.WriteAllText(Path.Combine(Install, "zalveria-client.ini"), "local");
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
    }

    public void Publish(string build, Dictionary<string, string> files, string? published = null, string[]? userFiles = null, string? minUpdater = null)
    {
        var src = Path.Combine(Root, "src-" + build);
        foreach (var (rel, text) in files)
        {
            var f = Path.Combine(src, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            File.WriteAllText(f, text);
        }
        Publisher.Publish(src, CdnDir, build, published: published, userFiles: userFiles, minUpdater: minUpdater);
    }

    public void Serve(string? user = null, string? pass = null) => _server = new StubServer(CdnDir, _port, user, pass);
    public void Stop() { _server?.Dispose(); _server = null; }

    public string Read(string rel) => File.ReadAllText(Path.Combine(Install, rel));
    public bool Has(string rel) => File.Exists(Path.Combine(Install, rel));

    /// <summary>Runs the updater as Program builds it, with the test seams set.</summary>
    public Task<int> Run(Action<UpdaterOptions>? set = null)
    {
        var o = new UpdaterOptions
        {
            InstallDir = Install,
            CdnBase = $"http://127.0.0.1:{_port}/",
            PublicKey = File.ReadAllText(Path.Combine(CdnDir, "pubkey.txt")),
            SelfExePath = Path.Combine(Install, "BrareRix.exe"),
            CredPath = CredPath,
            IsGameRunning = _ => false,
            Launcher = Launches.Add,
        };
        set?.Invoke(o);
        Last = new Updater(o, Ui);
        return Last.RunAsync(CancellationToken.None);
    }

    public void Dispose()
    {
        Stop();
        try { Directory.Delete(Root, true); } catch { }
    }
}
