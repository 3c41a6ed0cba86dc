/*
 * Updates a game install from a remote channel, keeps the client ini in sync, and then starts the
 * game. It reads a channel pointer and checks the manifest's signature and hash binding. It then
 * compares the manifest with the installed files and downloads what differs into a hash-keyed
 * object store under the .update folder. Applier writes the files, with backup, and saves
 * installed.json. All steps share the install root, the .update folder and Report, and they run
 * inside one exclusive lock file. RunCoreAsync sets the order: lock, load state, then either
 * rollback, or fetch, update, reload state, sync the ini, clean up and launch. Network failures
 * before the apply fall back to starting the installed build.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrareRix;

/// <summary>
/// Fluxo de atualização: consulta o canal, verifica o manifesto assinado, baixa e aplica os arquivos
/// (com backup para rollback), sincroniza o zalveria-client.ini e inicia o jogo. Devolve o código de saída.
/// </summary>
internal sealed class Updater
{
    private readonly UpdaterOptions _o;
    private readonly IUi _ui;
    private readonly string _root;   // instalação = pasta deste programa
    private readonly string _upd;
    /// <summary>
    /// Full path of the running executable, or null when the process is the dotnet host. IsSelf
    /// relies on it, and so does the cleanup of the leftover ".old" file.
    /// </summary>
    private readonly string? _selfExe;

    /// <summary>
    /// Filled in as the run goes, so after an early exit it shows how far the run got.
    /// </summary>
    public UpdateReport Report { get; } = new();

    public Updater(UpdaterOptions o, IUi ui)
    {
        _o = o;
        _ui = ui;
        // A SelfExePath in the options overrides the real process path.
        var self = o.SelfExePath ?? Environment.ProcessPath;
        if (self != null && Path.GetFileNameWithoutExtension(self).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            self = null; // rodando via `dotnet app.dll`
        _selfExe = self == null ? null : Path.GetFullPath(self);
        _root = Path.GetFullPath(o.InstallDir ?? (_selfExe != null ? Path.GetDirectoryName(_selfExe)! : Directory.GetCurrentDirectory()));
        _upd = Path.Combine(_root, ".update");
    }

    /// <summary>
    /// Case-insensitive compare against the full path of this executable. It is always false when
    /// _selfExe is null.
    /// </summary>
    private bool IsSelf(string full) => _selfExe != null && string.Equals(full, _selfExe, StringComparison.OrdinalIgnoreCase);

    public async Task<int> RunAsync(CancellationToken ct)
    {
        // Turns known failures into exit codes: ExitException brings its own code, cancellation
        // gives 1, and permission and disk errors give 13. Any other exception type propagates to
        // the caller.
        try { return await RunCoreAsync(ct).ConfigureAwait(false); }
        catch (ExitException e) { _ui.Error(e.Message); return e.Code; }
        catch (OperationCanceledException) { _ui.Error("Operacao cancelada."); return 1; }
        catch (UnauthorizedAccessException e) { _ui.Error("Sem permissao de escrita em " + _root + ": " + e.Message); return 13; }
        catch (IOException e) { _ui.Error((Cdn.IsDiskFull(e) ? "Disco cheio: " : "Erro de disco: ") + e.Message); return 13; }
    }

    /// <summary>Chave pública embutida que verifica a assinatura do manifesto.</summary>
    private string ResolveKey() => _o.PublicKey ?? "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEq4iAwmcX+2ejKiXJwM6pNOCyXMzXWKIK1yd5kudCysvUdeGFrLMKkh+Tle0BdbXe8y/FZMeUI5knMEHlJbqZ1A==";

    /// <summary>
    /// The order matters. The lock needs .update to exist, and the choice between rollback and
    /// update needs the installed state loaded first.
    /// </summary>
    private async Task<int> RunCoreAsync(CancellationToken ct)
    {
        // A failure to create the folder is reported as exit 13 with the install root in the
        // message.
        try { Directory.CreateDirectory(_upd); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new ExitException(13, "Nao foi possivel criar/escrever em " + _root + ": " + e.Message); }

        FileStream lockFile;
        try
        {
            // FileShare.None makes a second instance fail to open the file with an IOException,
            // which becomes exit 1. DeleteOnClose removes the file once the stream is disposed.
            lockFile = new FileStream(Path.Combine(_upd, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                1, FileOptions.DeleteOnClose);
        }
        catch (IOException) { throw new ExitException(1, "Outra instancia do atualizador ja esta rodando nesta pasta."); }
        // The lock stays held for the whole run, through the ini sync and the launch.
        using var _ = lockFile;

        // Limpa o .old do self-update anterior (update.exe em execução não é apagável na época).
        if (_selfExe != null) { try { File.Delete(_selfExe + ".old"); } catch { } }

        // Null when installed.json is missing, unreadable or has an empty Build. Everything after
        // that treats the folder as a fresh install.
        var installed = LoadInstalled();
        var applier = new Applier(_root, IsSelf, _ui);

        // Rollback skips the network entirely and always returns 0 once Applier.Rollback returns.
        if (_o.Rollback)
        {
            // The game check only runs when there is something to restore: a saved state or a
            // backup folder.
            if (installed != null || Directory.Exists(applier.BackupRoot)) EnsureGameClosedForRollback(installed);
            var build = applier.Rollback();
            _ui.Info(build != null ? "Rollback concluido: instalacao restaurada para o build " + build + "."
                                   : "Rollback concluido: instalacao removida (nao havia build anterior).");
            return 0;
        }

        // A key given in the options overrides the embedded one.
        var key = ResolveKey();
        using var cdn = new Cdn(_o);

        ChannelInfo channel;
        Manifest m;
        // Network failures while fetching lead to Offline, which may still start the installed
        // build.
        try { (channel, m) = await FetchManifestAsync(cdn, key, ct).ConfigureAwait(false); }
        catch (NetworkException e) { return Offline(installed, e.Message); }

        // Channel text comes from outside, so CleanText strips its control characters before it is
        // shown.
        if (!string.IsNullOrWhiteSpace(channel.Message)) _ui.Info(CleanText(channel.Message));

        // Versão mínima do próprio atualizador exigida pelo canal.
        if (Version.TryParse(channel.MinUpdater, out var minUpd) && minUpd > _o.UpdaterVersion)
            throw new ExitException(17, $"Este atualizador (v{_o.UpdaterVersion}) e antigo demais para o build {m.Build} (exige v{minUpd}). Baixe o instalador novo em {_o.CdnBase.TrimEnd('/')}/installer/BrareRix.exe");

        // The publish time is taken from the manifest's PublishedUtc, then its CreatedUtc, then
        // the channel's. It is null when none of them parses.
        var newPub = Rules.ParseUtc(m.PublishedUtc) ?? Rules.ParseUtc(m.CreatedUtc) ?? Rules.ParseUtc(channel.PublishedUtc);
        var oldPub = Rules.ParseUtc(installed?.PublishedUtc);
        bool skipUpdate = false;
        // Anti-rollback applies only when both times are known and the new one is strictly
        // earlier. Equal or unknown times do not block the update.
        if (installed != null && !_o.AllowDowngrade && newPub != null && oldPub != null && newPub.Value < oldPub.Value)
        {
            _ui.Warn($"O servidor oferece o build {m.Build} (publicado antes do instalado, {installed.Build}). Ignorando (anti-rollback); use --allow-downgrade para aceitar.");
            Report.DowngradeRefused = true;
            skipUpdate = true;
        }

        // When the update is skipped, the installed build's launch path is used, so the game that
        // starts matches the files on disk.
        var launchRel = m.Launch;
        if (!skipUpdate)
        {
            try { await UpdateFilesAsync(cdn, m, installed, applier, newPub, ct).ConfigureAwait(false); }
            catch (NetworkException e) { return Offline(installed, e.Message); }
            // Reloaded so that Report and any later step see the state Applier just saved.
            installed = LoadInstalled(); // agora atualizado
        }
        else launchRel = installed?.Launch ?? m.Launch;

        Report.InstalledBuild = installed?.Build;

        // The ini is synced even when the update was skipped. A nonzero code stops the run before
        // cleanup and launch.
        var iniCode = await SyncIniAsync(cdn, ct).ConfigureAwait(false);
        if (iniCode != 0) return iniCode;
        // The objects and tmp folders are removed only on this success path, so downloads from an
        // interrupted run remain for reuse.
        try { Cleanup(); } catch { }
        return Launch(launchRel);
    }

    // ---------- manifesto + assinatura ----------

    private async Task<(ChannelInfo channel, Manifest manifest)> FetchManifestAsync(Cdn cdn, string key, CancellationToken ct)
    {
        _ui.Info("Consultando o canal '" + _o.Channel + "'...");
        byte[] chBytes;
        // The channel file is capped at 262144 bytes (256 KiB). An HTTP status error becomes a
        // NetworkException and leads to the offline path.
        try { chBytes = await cdn.GetBytesAsync("channels/" + _o.Channel + ".json", 262144, true, ct).ConfigureAwait(false); }
        catch (HttpStatusException e) { throw new NetworkException($"canal '{_o.Channel}' indisponivel ({e.Message})"); }

        ChannelInfo channel;
        // A null result is turned into a JsonException, so an empty or "null" body also gives exit
        // 16.
        try { channel = JsonSerializer.Deserialize(chBytes, UpdJson.Default.ChannelInfo) ?? throw new JsonException("vazio"); }
        catch (JsonException) { throw new ExitException(16, "Ponteiro do canal ilegivel."); }
        // The manifest path must sit under "manifests/" and pass the safe-relative check before it
        // is requested.
        if (channel.Schema != 1 || !channel.Manifest.StartsWith("manifests/", StringComparison.Ordinal) || !Rules.IsSafeRelative(channel.Manifest))
            throw new ExitException(16, "Ponteiro do canal invalido.");

        byte[] mBytes;
        // The manifest is capped at 67108864 bytes (64 MiB).
        try { mBytes = await cdn.GetBytesAsync(channel.Manifest, 67108864, false, ct).ConfigureAwait(false); }
        catch (HttpStatusException e) { throw new NetworkException("manifesto indisponivel (" + e.Message + ")"); }
        byte[] sigBytes;
        // A status error on the signature is a hard exit 11 rather than the offline path, so an
        // unsigned manifest never leads to a launch.
        try { sigBytes = await cdn.GetBytesAsync(channel.Manifest + ".sig", 16384, false, ct).ConfigureAwait(false); }
        catch (HttpStatusException e) { throw new ExitException(11, "Manifesto sem assinatura (" + e.Message + "). Nada foi baixado nem aplicado."); }

        // The key check comes after the downloads but before any parsing of the manifest.
        if (string.IsNullOrWhiteSpace(key))
            throw new ExitException(11, "Chave publica de atualizacao nao configurada neste atualizador; manifesto recusado.");
        // The signature file is read as ASCII text and checked against the raw manifest bytes,
        // before the JSON is trusted.
        if (!Signature.Verify(mBytes, System.Text.Encoding.ASCII.GetString(sigBytes), key))
            throw new ExitException(11, "ASSINATURA INVALIDA do manifesto (invalid manifest signature). Nada foi baixado nem aplicado.");

        // Amarração canal→manifesto: se o canal anuncia o hash, o manifesto servido deve bater com ele.
        // Assim um CDN travado num manifesto antigo (ainda assinado pela MESMA chave) não casa.
        if (!string.IsNullOrEmpty(channel.ManifestSha256) && !string.Equals(channel.ManifestSha256, Rules.Sha256Hex(mBytes), StringComparison.OrdinalIgnoreCase))
            throw new ExitException(16, "O manifesto nao corresponde ao hash anunciado pelo canal (cache desatualizado?). Tente de novo em instantes.");

        Manifest m;
        // Parsing happens only after the signature and the channel hash binding have passed.
        try { m = JsonSerializer.Deserialize(mBytes, UpdJson.Default.Manifest) ?? throw new JsonException("vazio"); }
        catch (JsonException) { throw new ExitException(16, "Manifesto ilegivel."); }
        // After structural validation, the build must equal the channel's build by exact ordinal
        // comparison.
        Rules.ValidateManifest(m);
        if (!string.Equals(m.Build, channel.Build, StringComparison.Ordinal))
            throw new ExitException(16, "O build do manifesto difere do build anunciado no canal.");

        return (channel, m);
    }

    // ---------- diff e download ----------

    /// <summary>Plano do diff: o que baixar/instalar e o que remover.</summary>
    private sealed class Plan
    {
        /// <summary>
        /// Files to download and write. Two paths with the same hash share one stored object.
        /// </summary>
        public List<ManifestFile> Install = new();
        /// <summary>
        /// Relative paths from the previous build that are no longer in the manifest.
        /// </summary>
        public List<string> Remove = new();
        /// <summary>
        /// Set whenever any file was hashed, so installed.json is rewritten with fresh modification
        /// times.
        /// </summary>
        public bool RecordsDirty;
        /// <summary>
        /// Number of files that were checked by hash.
        /// </summary>
        public int Checked;
    }

    private async Task UpdateFilesAsync(Cdn cdn, Manifest m, InstalledState? installed, Applier applier,
        DateTimeOffset? newPub, CancellationToken ct)
    {
        // The manifest's user files plus fixed entries, glob-matched against relative paths.
        // Matching files are never recorded or removed, and are installed only when missing.
        var protectedPatterns = new List<string>(m.UserFiles) { "zalveria-client.ini", "installed.json", ".update/**" };
        bool IsProtected(string p) => protectedPatterns.Any(g => Rules.GlobMatch(g, p));

        _ui.Info(installed == null
            ? "Instalando o build " + m.Build + " em " + _root
            : "Build instalado: " + installed.Build + "; disponivel: " + m.Build);

        var plan = await BuildPlanAsync(m, installed, IsProtected, ct).ConfigureAwait(false);
        // True for a fresh install or a different build string, even when no file content changed.
        bool verChanged = installed == null || installed.Build != m.Build;
        var objDir = Path.Combine(_upd, "objects");

        // Nothing to fetch, but the state may still be rewritten. That way the next run can trust
        // the records instead of hashing again.
        if (plan.Install.Count == 0 && plan.Remove.Count == 0)
        {
            if (verChanged || plan.RecordsDirty)
            {
                var fresh = BuildState(m, installed, IsProtected, newPub);
                Applier.SaveInstalled(applier.InstalledPath, fresh);
            }
            _ui.Info(verChanged ? "Build " + m.Build + ": nenhum arquivo mudou." : "Cliente atualizado (nenhum arquivo para baixar).");
            return;
        }

        // Deduplication by hash: identical content used by several paths is downloaded once,
        // because the store is keyed by hash.
        var distinct = plan.Install.GroupBy(f => f.Sha256).Select(g => g.First()).ToList(); // dedup por hash
        // Compressed ("gz") entries count their compressed size, with at least 1 byte. All other
        // entries count their full size.
        long csizeTotal = distinct.Sum(f => f.Enc == "gz" ? Math.Max(f.Csize, 1) : f.Size);
        long sizeTotal = distinct.Sum(f => f.Size);
        _ui.Info($"Atualizar: {plan.Install.Count} arquivo(s) ({Fmt.Mb(csizeTotal)} MB a baixar), remover {plan.Remove.Count}.");

        Directory.CreateDirectory(objDir);
        string StoreOf(ManifestFile f) => Path.Combine(objDir, f.Sha256 + ".ready");

        // Example: 100 MB of files, 40 MB to download and a 50 MB margin need about 190 MB free. A
        // result of -1 (unknown) skips the check.
        var fs = _o.FreeSpace != null ? _o.FreeSpace(_root) : SafeFreeSpace();
        if (fs >= 0 && fs < sizeTotal + csizeTotal + _o.DiskMargin)
            throw new ExitException(13, $"Espaco em disco insuficiente: preciso de ~{Fmt.Mb(sizeTotal + csizeTotal + _o.DiskMargin)} MB, ha {Fmt.Mb(fs)} MB livres (disk full).");

        // Objects from an earlier run are reused only if both length and hash match. Anything else
        // is deleted and queued again.
        var todo = new List<ManifestFile>();
        foreach (var f in distinct)
        {
            var store = StoreOf(f);
            bool ok = File.Exists(store) && new FileInfo(store).Length == f.Size;
            if (ok) ok = await HashFileAsync(store, ct).ConfigureAwait(false) == f.Sha256;
            if (!ok) { try { File.Delete(store); } catch { } todo.Add(f); }
        }

        if (todo.Count > 0)
        {
            // The totals cover only what is still to be fetched, not the reused objects.
            var prog = new ProgressTracker(todo.Count, todo.Sum(f => f.Enc == "gz" ? Math.Max(f.Csize, 1) : f.Size));
            // The linked source lets the first failure stop both the ticker and the parallel loop,
            // while still honouring the caller's token.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Pushes a progress snapshot to the UI every 250 ms until stop is cancelled.
            var ticker = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    _ui.Progress(prog.Snapshot());
                    try { await Task.Delay(250, stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) { }
                }
            });
            Exception? failure = null;
            try
            {
                // CompareExchange keeps only the first error. Cancelling stop makes the remaining
                // downloads end with OperationCanceledException.
                await Parallel.ForEachAsync(todo, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, _o.Parallel), CancellationToken = stop.Token },
                    async (f, token) =>
                    {
                        try { await cdn.FetchObjectAsync(f, Path.Combine(objDir, f.Sha256 + ".part"), StoreOf(f), prog, token).ConfigureAwait(false); prog.FileDone(); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception e) { Interlocked.CompareExchange(ref failure, e, null); stop.Cancel(); }
                    }).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (failure != null) { }
            finally
            {
                // Always stops the ticker and sends a final snapshot, even on error.
                stop.Cancel();
                try { await ticker.ConfigureAwait(false); } catch { }
                _ui.Progress(prog.Snapshot());
                _ui.ProgressDone();
            }
            // Set before the failure check, so Report shows the attempted counts even when the
            // download failed.
            Report.DownloadedBytes = prog.Bytes;
            Report.FilesDownloaded = todo.Count;
            // A user cancel takes priority. Otherwise integrity errors give 12 and disk errors
            // give 13, while network and unknown errors become a NetworkException, which the
            // caller routes to Offline.
            if (failure != null) { ct.ThrowIfCancellationRequested(); throw failure switch
                {
                    IntegrityException ie => new ExitException(12, "HASH INVALIDO: " + ie.Message + " Nada foi aplicado; a instalacao atual continua intacta."),
                    IOException ioe when Cdn.IsDiskFull(ioe) => new ExitException(13, "Disco cheio durante o download: " + ioe.Message),
                    IOException or UnauthorizedAccessException => new ExitException(13, "Erro de disco durante o download: " + failure.Message),
                    NetworkException ne => ne,
                    _ => new NetworkException(failure.Message, failure),
                }; }
        }

        // Jogo fechado? (só na hora de aplicar — o download com o jogo aberto é interrompível e retomável).
        string launchFull = Path.Combine(_root, m.Launch.Replace('/', Path.DirectorySeparatorChar));
        // The game has to be closed only for the apply. Downloads already finished while it may
        // have been running.
        await EnsureGameClosedAsync(launchFull, ct).ConfigureAwait(false);

        // Aplica com backup e grava o installed.json.
        var state = BuildState(m, installed, IsProtected, newPub, plan);
        _ui.Info("Aplicando a atualizacao (com backup para rollback)...");
        // The full install list is passed, including paths that share a stored object through
        // StoreOf.
        applier.Apply(m, installed, plan.Install, plan.Remove, StoreOf, state);
        // Only set after Apply returns, so a failed apply leaves FilesRemoved untouched.
        Report.FilesRemoved = plan.Remove.Count;
        _ui.Info("Build " + m.Build + " instalado.");
    }

    private long SafeFreeSpace()
    {
        // Reads the free space on the drive that holds the root, and returns -1 if that fails.
        try { return new DriveInfo(Path.GetPathRoot(_root)!).AvailableFreeSpace; }
        catch { return -1; }
    }

    /// <summary>
    /// Checks each manifest file in this order: missing, installed even if protected; protected and
    /// present, kept as is; wrong size, installed; otherwise trusted from its record or hashed.
    /// </summary>
    private async Task<Plan> BuildPlanAsync(Manifest m, InstalledState? installed, Func<string, bool> isProtected, CancellationToken ct)
    {
        var plan = new Plan();
        var toHash = new List<(ManifestFile file, string full)>();

        foreach (var f in m.Files)
        {
            var full = Rules.FullPath(_root, f.Path);
            var fi = new FileInfo(full);
            bool prot = isProtected(f.Path);
            if (!fi.Exists) { plan.Install.Add(f); continue; }                 // ausente → repara (mesmo em UserFile)
            if (prot) continue;                                                // arquivo auxiliar: preserva se existir
            if (fi.Length != f.Size) { plan.Install.Add(f); continue; }        // tamanho errado → repara
            InstalledFile? rec = null;
            installed?.Files.TryGetValue(f.Path, out rec);
            // A record is trusted only when --verify is off and its hash, size and modification
            // ticks all match the file on disk.
            bool trust = !_o.Verify && rec != null && rec.Sha256 == f.Sha256 && rec.Size == fi.Length && rec.MtimeTicks == fi.LastWriteTimeUtc.Ticks;
            if (!trust) toHash.Add((f, full));                                 // verificar por hash
        }

        if (toHash.Count > 0)
        {
            _ui.Info($"Verificando {toHash.Count} arquivo(s)...");
            var bad = new ConcurrentBag<ManifestFile>();
            // Hashes in parallel. An IOException marks the file for repair, and any other
            // exception ends the plan.
            await Parallel.ForEachAsync(toHash, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, _o.Parallel), CancellationToken = ct },
                async (t, token) =>
                {
                    string h;
                    try { h = await HashFileAsync(t.full, token).ConfigureAwait(false); }
                    catch (IOException) { bad.Add(t.file); return; } // ilegível → reparar
                    if (h != t.file.Sha256) bad.Add(t.file);
                }).ConfigureAwait(false);
            plan.Checked = toHash.Count;
            plan.RecordsDirty = true; // os registros do installed.json devem ser regravados
            // The lookup is case-insensitive, and walking toHash keeps the files in manifest
            // order.
            var badSet = new HashSet<string>(bad.Select(b => b.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var t in toHash) if (badSet.Contains(t.file.Path)) plan.Install.Add(t.file);
            if (badSet.Count > 0) _ui.Warn($"{badSet.Count} arquivo(s) danificado(s) ou diferentes do build: serao reparados.");
        }

        // Removal only covers paths the previous state recorded that are absent from the new
        // manifest, not protected, and safe relative.
        if (installed != null) // OBRIGATÓRIO: só arquivos do build anterior. Nunca dirs do usuário (nem se fora do diretório real).
        {
            var files = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var p in installed.Files.Keys)
                if (!files.Contains(p) && !isProtected(p) && Rules.IsSafeRelative(p)) plan.Remove.Add(p);
        }
        return plan;
    }

    /// <summary>
    /// The record keeps manifest size and hash with the file's current modification time. Protected
    /// files are left out, so they are never trusted or removed.
    /// </summary>
    private InstalledState BuildState(Manifest m, InstalledState? old, Func<string, bool> isProtected, DateTimeOffset? pub, Plan? plan = null)
    {
        var s = new InstalledState
        {
            Build = m.Build,
            PublishedUtc = (pub ?? Rules.ParseUtc(old?.PublishedUtc))?.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            InstalledUtc = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            Launch = m.Launch,
            Files = new Dictionary<string, InstalledFile>(StringComparer.OrdinalIgnoreCase),
        };
        foreach (var f in m.Files)
        {
            if (isProtected(f.Path)) continue;
            var fi = new FileInfo(Rules.FullPath(_root, f.Path));
            // A missing file gets ticks of 0, so its record won't match any later modification
            // time and the file will be hashed.
            long ticks = fi.Exists ? fi.LastWriteTimeUtc.Ticks : 0;
            s.Files[f.Path] = new InstalledFile { Size = f.Size, Sha256 = f.Sha256, MtimeTicks = ticks };
        }
        return s;
    }

    // ---------- helpers ----------

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        // Sharing ReadWrite and Delete lets hashing run while other handles are open on the file.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, true);
        var h = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        // The result is compared with the manifest hash by plain string equality in both callers.
        return Rules.Hex(h);
    }

    private InstalledState? LoadInstalled()
    {
        var p = Path.Combine(_root, "installed.json");
        if (!File.Exists(p)) return null;
        try
        {
            var s = JsonSerializer.Deserialize(File.ReadAllBytes(p), UpdJson.Default.InstalledState);
            if (s == null || string.IsNullOrEmpty(s.Build)) return null;
            // Files are rewrapped with a case-insensitive comparer, and a null dictionary becomes
            // empty.
            s.Files = new Dictionary<string, InstalledFile>(s.Files ?? new(), StringComparer.OrdinalIgnoreCase);
            return s;
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            // Returning null makes the run treat the folder as new, so every present file is
            // hashed.
            _ui.Warn("installed.json ilegivel; sera reconstruido (os arquivos serao conferidos por hash).");
            return null;
        }
    }

    private bool IsGameRunning(string launchFull)
    {
        // An injected check in the options overrides the process scan.
        if (_o.IsGameRunning != null) return _o.IsGameRunning(launchFull);
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(launchFull)))
        {
            try
            {
                string? path = null;
                // If the module path can't be read, the process is counted as running.
                try { path = p.MainModule?.FileName; } catch (System.ComponentModel.Win32Exception) { }
                if (path == null || string.Equals(Path.GetFullPath(path), Path.GetFullPath(launchFull), StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            finally { p.Dispose(); }
        }
        return false;
    }

    /// <summary>
    /// With --wait it polls until WaitMax runs out, then exits 14. Without a console it exits 14.
    /// Interactively it asks again until the game is closed; a null answer or one starting with "s"
    /// exits 14.
    /// </summary>
    private async Task EnsureGameClosedAsync(string launchFull, CancellationToken ct)
    {
        while (IsGameRunning(launchFull))
        {
            string exe = Path.GetFileName(launchFull);
            if (_o.Wait)
            {
                _ui.Info(exe + " esta aberto; aguardando o fechamento (--wait)...");
                var until = DateTime.UtcNow + _o.WaitMax;
                while (IsGameRunning(launchFull))
                {
                    if (DateTime.UtcNow > until) throw new ExitException(14, exe + " continua aberto; desisti de esperar.");
                    await Task.Delay(_o.WaitPoll, ct).ConfigureAwait(false);
                }
                break;
            }
            if (!_ui.Interactive)
                throw new ExitException(14, exe + " esta em execucao (game is running). Feche o jogo e rode o atualizador de novo (ou use --wait).");
            string? ans = _ui.Ask(exe + " esta aberto. Feche-o e tecle Enter para continuar (S = sair): ", secret: false);
            if (ans == null || ans.Trim().StartsWith("s", StringComparison.OrdinalIgnoreCase))
                throw new ExitException(14, exe + " esta em execucao; atualizacao cancelada.");
        }
    }

    private void EnsureGameClosedForRollback(InstalledState? installed)
    {
        // A fixed default executable name is used when there is no saved state.
        string exe = installed?.Launch ?? "MuMono.exe";
        if (IsGameRunning(Path.Combine(_root, exe.Replace('/', Path.DirectorySeparatorChar))))
            throw new ExitException(14, "O jogo esta em execucao; feche-o antes do rollback.");
    }

    /// <summary>
    /// Starts the installed build only when the state exists, its launch path is safe relative and
    /// the file is present. Otherwise it returns exit code 10.
    /// </summary>
    private int Offline(InstalledState? installed, string detail)
    {
        Report.Offline = true;
        _ui.Warn("Sem conexao com o servidor de atualizacao (no connection to the update server): " + detail);
        string launchFull = installed == null ? "" : Path.Combine(_root, installed.Launch.Replace('/', Path.DirectorySeparatorChar));
        if (installed != null && Rules.IsSafeRelative(installed.Launch) && File.Exists(launchFull))
        {
            Report.InstalledBuild = installed.Build;
            _ui.Info("Iniciando a versao instalada (build " + installed.Build + ") sem atualizar.");
            return Launch(installed.Launch);
        }
        _ui.Error("Nao ha instalacao valida e nao foi possivel contatar o servidor. Verifique a internet e tente de novo (no valid install).");
        return 10;
    }

    private int Launch(string launchRel)
    {
        // A missing executable is exit 1 even when --no-launch is set.
        string launchFull = Rules.FullPath(_root, launchRel);
        if (!File.Exists(launchFull))
            throw new ExitException(1, launchRel + " nao encontrado em " + _root + ".");
        if (_o.NoLaunch) { _ui.Info("Pronto (--no-launch: jogo nao iniciado)."); return 0; }
        if (IsGameRunning(launchFull)) throw new ExitException(14, launchRel + " ja esta em execucao (game is running).");

        var req = new LaunchRequest(launchFull, _root, _o.GameArgs);
        _ui.Info("Iniciando " + launchRel + "...");
        // An injected launcher replaces process spawning entirely.
        if (_o.Launcher != null) { _o.Launcher(req); Report.Launched = true; return 0; }

        // Spawn: UseShellExecute=false + ArgumentList, com fallback shell.
        var psi = new ProcessStartInfo(launchFull) { WorkingDirectory = _root, UseShellExecute = false };
        foreach (var a in _o.GameArgs) psi.ArgumentList.Add(a);
        try { Process.Start(psi)?.Dispose(); }
        catch (System.ComponentModel.Win32Exception)
        {
            // Shell fallback: arguments containing spaces are wrapped in quotes, with inner quotes
            // backslash-escaped. For example, My Hero becomes "My Hero".
            psi = new ProcessStartInfo(launchFull) { WorkingDirectory = _root, UseShellExecute = true,
                Arguments = string.Join(' ', _o.GameArgs.Select(a => a.Contains(' ') ? "\"" + a.Replace("\"", "\\\"") + "\"" : a)) };
            Process.Start(psi)?.Dispose();
        }
        Report.Launched = true;
        return 0;
    }

    private void Cleanup()
    {
        foreach (var sub in new[] { "objects", "tmp" })
        {
            var d = Path.Combine(_upd, sub);
            // Deletes the objects and tmp folders recursively; the caller ignores any failure.
            if (Directory.Exists(d)) Directory.Delete(d, true);
        }
    }

    /// <summary>Remove controles de terminal do texto que vem de fora (channel.message).</summary>
    private static string CleanText(string s)
    {
        var sb = new System.Text.StringBuilder();
        // Text is cut at 300 characters, and control characters below 32 and DEL become spaces.
        // For example, "a\nb" becomes "a b".
        for (int i = 0; i < (s.Length > 300 ? 300 : s.Length); i++)
        {
            char c = s[i];
            sb.Append(c < 32 || c == 127 ? ' ' : c);
        }
        return sb.ToString();
    }

    // ---------- zalveria-client.ini: endpoint autenticado com credencial por usuário ----------
    // O ini (que carrega o serial) NÃO é baixado anonimamente. Credencial: --user/--pass, senão as guardadas
    // (DPAPI), senão o IUi pergunta (uma vez). 200 → grava; 401/403 → pergunta de novo; sem servidor/ini →
    // mantém o ini local. O serial nunca vai para log/saída.

    private async Task<int> SyncIniAsync(Cdn cdn, CancellationToken ct)
    {
        // Credential order: arguments, then the saved store, then one prompt. A 200 response
        // writes the ini, while a network error or a non-200 status keeps the local copy.
        string iniPath = Path.Combine(_root, "zalveria-client.ini");
        bool haveLocal = File.Exists(iniPath);
        var store = new CredentialStore(_o.CredPath ?? CredentialStore.DefaultPath());
        string? user = _o.User, pass = _o.Pass;
        // Both values are required. If only one is given, both are replaced by the saved pair.
        bool fromArgs = user != null && pass != null;
        if (!fromArgs) { var saved = store.Load(); user = saved?.Item1; pass = saved?.Item2; }
        bool fromPrompt = false, asked = false;

        // No credentials but a local ini: it is kept as is and no prompt is shown.
        if (user == null && haveLocal)
        {
            _ui.Info("zalveria-client.ini local mantido (sem credencial para sincronizar; use --user/--pass ou as variaveis ZALVERIA_USER/ZALVERIA_PASS).");
            return 0;
        }

        (HttpStatusCode status, byte[]? bytes) r;
        while (true)
        {
            // The user is prompted at most once. A second time without credentials goes to
            // IniFail.
            if (user == null || pass == null) // nada guardado ainda → pergunta uma vez
            {
                if (asked) return IniFail(haveLocal, "credencial recusada ou ausente");
                asked = true;
                _ui.Info("O zalveria-client.ini (serial) e entregue em canal autenticado. Informe as credenciais recebidas dos devs.");
                user = _ui.Ask("Usuario: ", secret: false);
                // The password is asked for only when a user name was entered.
                pass = user == null ? null : _ui.Ask("Senha: ", secret: true);
                if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass)) return IniFail(haveLocal, "credencial nao informada");
                fromPrompt = true;
            }
            // A network failure keeps the local ini if there is one. Without it the run exits with
            // 10.
            try { r = await cdn.GetPrivateAsync("private/zalveria-client.ini", user, pass, ct).ConfigureAwait(false); }
            catch (NetworkException ne)
            {
                if (haveLocal) { _ui.Warn("Nao consegui sincronizar o ini (" + ne.Message + "); mantendo o zalveria-client.ini local."); return 0; }
                throw new ExitException(10, "Sem acesso ao endpoint do ini e nao ha zalveria-client.ini local: " + ne.Message);
            }
            if (r.status != HttpStatusCode.Unauthorized && r.status != HttpStatusCode.Forbidden) break;
            // After a prompt, or without a console, a 401 or 403 is final. Otherwise stored
            // credentials are cleared so the next loop pass prompts.
            if (asked || !_ui.Interactive) return IniFail(haveLocal, "credencial recusada (HTTP " + (int)r.status + ")");
            _ui.Warn("Credencial recusada pelo servidor.");
            user = pass = null; // tenta de novo (pergunta)
        }

        // Any other non-OK status returns 0, so a missing ini does not block the launch.
        if (r.status != HttpStatusCode.OK || r.bytes == null)
        {
            if (haveLocal) { _ui.Warn($"Endpoint do ini respondeu HTTP {(int)r.status}; mantendo o ini local."); return 0; }
            _ui.Warn($"O servidor nao tem um ini publicado (HTTP {(int)r.status}). Copie o zalveria-client.ini recebido dos devs para {_root}.");
            return 0;
        }

        var body = r.bytes;
        // Rejects an empty body, any NUL byte, or a body starting with '<', such as an HTML page.
        if (body.Length == 0 || Array.IndexOf(body, (byte)0) >= 0 || body[0] == '<')
        {
            if (haveLocal) { _ui.Warn("Resposta do endpoint do ini invalida; mantendo o ini local."); return 0; }
            throw new ExitException(1, "Resposta do endpoint do ini invalida (nao parece um .ini).");
        }

        // Byte-for-byte comparison avoids rewriting an unchanged file.
        if (haveLocal && new ReadOnlySpan<byte>(File.ReadAllBytes(iniPath)).SequenceEqual(new ReadOnlySpan<byte>(body)))
            _ui.Info("zalveria-client.ini ja esta atualizado.");
        else
        {
            // Writes to a temporary file first, then moves it over the ini, so a failed write
            // leaves the old file in place.
            string tmp = iniPath + ".tmp";
            File.WriteAllBytes(tmp, body);
            File.Move(tmp, iniPath, overwrite: true);
            _ui.Info("zalveria-client.ini gravado/atualizado.");
        }
        // Credentials are saved only when they came from arguments or a prompt and the sync
        // reached this point, so the saved pair is not re-saved.
        if ((fromArgs || fromPrompt) && store.Save(user!, pass!)) _ui.Info("Credenciais guardadas (cifradas com DPAPI neste usuario do Windows).");
        return 0;
    }

    private int IniFail(bool haveLocal, string why)
    {
        // Returns 0 when a local ini exists; otherwise it returns exit code 20.
        if (haveLocal) { _ui.Warn("Nao foi possivel sincronizar o ini (" + why + "); mantendo o zalveria-client.ini local."); return 0; }
        _ui.Error($"Sem zalveria-client.ini e sem acesso ao endpoint autenticado ({why}). Use --user/--pass (ou ZALVERIA_USER/ZALVERIA_PASS) com as credenciais dos devs, ou copie o ini para {_root}.");
        return 20;
    }
}
