namespace BrareRix;

/// <summary>Opcoes de uma execucao do atualizador (linha de comando e pontos de teste).</summary>
internal sealed class UpdaterOptions
{
    public string CdnBase { get; set; } = "https://cdn.zalveria.com/";
    public string Channel { get; set; } = "live";
    public string? InstallDir { get; set; }
    public string? SelfExePath { get; set; }
    /// <summary>SubjectPublicKeyInfo em base64; null usa a chave embutida.</summary>
    public string? PublicKey { get; set; }
    public string? User { get; set; }
    public string? Pass { get; set; }
    public string? CredPath { get; set; }
    public bool Rollback { get; set; }
    public bool AllowDowngrade { get; set; }
    public bool Verify { get; set; }
    public bool Wait { get; set; }
    public bool NoLaunch { get; set; }
    public List<string> GameArgs { get; set; } = new();
    public Version UpdaterVersion { get; set; } = typeof(UpdaterOptions).Assembly.GetName().Version!;
    public int Parallel { get; set; } = 4;
    public int Attempts { get; set; } = 3;
    public int BackoffBaseMs { get; set; } = 500;
    public TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan WaitMax { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan WaitPoll { get; set; } = TimeSpan.FromSeconds(1);
    public long DiskMargin { get; set; } = 50L * 1048576;
    // null: espaco livre real, lista de processos e Process.Start.
    public Func<string, long>? FreeSpace { get; set; }
    public Func<string, bool>? IsGameRunning { get; set; }
    public Action<LaunchRequest>? Launcher { get; set; }
}

internal sealed record LaunchRequest(string Exe, string WorkingDir, IReadOnlyList<string> Args);
