using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using ZstdSharp;

namespace RenriDex.Patch;

public sealed class Engine
{
    public string InstallDir { get; }
    public string ManifestUrl { get; }
    public Settings Settings { get; }
    public Log Log { get; }
    public event Action<Progress>? Progress;

    public Manifest? Remote { get; private set; }
    public Manifest? Local { get; private set; }

    string StateDir => Path.Combine(InstallDir, ".tallevel");
    string LocalManifestPath => Path.Combine(StateDir, "local-manifest.json");
    string ChunkDir => Path.Combine(StateDir, "chunks");
    string StagingDir => Path.Combine(StateDir, "staging");

    /// <summary>
    /// The build the update host last named in a verified manifest. The offline and refused
    /// paths, which never see a manifest, read this instead.
    ///
    /// Best-effort and never deleted: it has to outlive the run that wrote it, because the very
    /// next run - the one on a connection that still is not there - is the one that reads it.
    /// </summary>
    string LatestPath => Path.Combine(StateDir, "latest.txt");

    string? LatestSeen()
    {
        try { return File.Exists(LatestPath) ? File.ReadAllText(LatestPath).Trim() : null; }
        catch { return null; }
    }

    /// <summary>The exe as the remote manifest names it. Re-read from the last manifest on disk if
    /// the check never succeeded, so PLAY still works for an already-installed client.</summary>
    public string ExeName => Remote?.Exe ?? Local?.Exe ?? PatchKeys.GameExeDefault;
    public string ExePath => Path.Combine(InstallDir, ExeName);

    /// <summary>Allow this run to re-exec into the new patcher when the remote says we're out
    /// of date. The caller supplies the args so a relaunch is a faithful relaunch.</summary>
    public bool AllowSelfUpdate { get; set; } = true;
    /// <summary>
    /// True when a human is watching: the self-update relaunches and exits, and a running game
    /// is waited for. False otherwise: the updated patcher is run in this console with its
    /// output relayed, and a running game ends the run.
    /// </summary>
    public bool Interactive { get; set; } = true;
    /// <summary>Fault injection: kill this process the moment the fetch passes this
    /// percentage. -1 is off.</summary>
    public int KillAtPercent { get; set; } = -1;
    /// <summary>Args to restart with after the self-update.</summary>
    public string[] RestartArgs { get; set; } = Array.Empty<string>();
    public List<NewsItem> News { get; private set; } = new();

    sealed class Source { public string Kind = ""; public string Path = ""; public long Off; public bool Volatile; }

    Progress _last = new();

    public Engine(string installDir, string manifestUrl, Settings settings)
    {
        InstallDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir));
        ManifestUrl = manifestUrl;
        Settings = settings;
        Log = new Log(InstallDir);
    }

    /// <summary>
    /// A null argument keeps the previous value, so a caller can update one field. Passing playLive
    /// true without a label means "PLAY".
    /// </summary>
    void Report(State state, string line, string clause = "", double? fraction = null,
                bool? playLive = null, string? playLabel = null, bool red = false)
    {
        _last = new Progress
        {
            State = state, Line = line, Clause = clause,
            Fraction = fraction ?? _last.Fraction,
            PlayLive = playLive ?? _last.PlayLive,
            PlayLabel = playLabel ?? (playLive == true ? "PLAY" : _last.PlayLabel),
            Red = red,
            LocalBuild = Local?.Build,
            LatestBuild = Remote?.Build ?? LatestSeen(),
        };
        Progress?.Invoke(_last);
    }

    public async Task<RunResult> RunAsync(bool repair, CancellationToken ct)
    {
        var res = new RunResult();
        var sw = Stopwatch.StartNew();

        try
        {
            Directory.CreateDirectory(StateDir);
            Directory.CreateDirectory(ChunkDir);
            Directory.CreateDirectory(StagingDir);
            // Leftover binaries are cleared before anything else, so a new self-update finds the
            // set-aside names free.
            DeleteOldPatcher();
            Local = LoadLocal();
            res.LocalBuild = Local?.Build;
            Log.Write($"run: patcher {PatchKeys.Version}, install {InstallDir}, manifest {ManifestUrl}, local build {Local?.Build ?? "none"}, repair {repair}");

            Report(repair ? State.Repairing : State.Checking,
                Local is null ? "Checking the update host..." : "Checking for updates...",
                "", 0, false, repair ? "REPAIRING" : "CHECKING");

            using var host = new Host(Settings.DownloadLimit);

            byte[] mbytes, sbytes;
            try
            {
                mbytes = await host.GetAsync(ManifestUrl, ct);
                sbytes = await host.GetAsync(Host.Sibling(ManifestUrl, "manifest.sig"), ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Log.Write("offline: " + (ex is OperationCanceledException ? "timed out connecting to the update host - " : "") + ex.Message);
                return await OfflineAsync(res, sw, ct);
            }

            // The signature file is ASCII base64. Trim drops the trailing newline a text file
            // usually has.
            var sig = System.Text.Encoding.ASCII.GetString(sbytes).Trim();
            if (!VerifySignature(mbytes, sig))
            {
                Log.Write($"REFUSED: the manifest's signature does not verify against the built-in key; sha256 of the refused manifest {Sha256Hex(mbytes)} ({mbytes.Length} bytes), signature '{Trunc(sig, 24)}'");
                return await RefusedAsync(res, sw, ct);
            }

            // The manifest is parsed only after its signature verifies, so no unverified bytes are
            // ever interpreted.
            Remote = Manifest.Parse(mbytes);
            res.LatestBuild = Remote.Build;
            res.FilesTotal = Remote.Files.Count;
            // Recorded only for a verified manifest, for later offline runs to compare against. A
            // failure to write it is ignored.
            try { File.WriteAllText(LatestPath, Remote.Build); } catch { }
            Log.Write($"manifest verified: build {Remote.Build}, {Remote.Files.Count} files, {Fmt(Remote.TotalBytes)}, published {Remote.Published}, patcher {Remote.Patcher?.Sha256[..12] ?? "none"}");

            // News is optional. A missing or malformed feed is only logged, except for a user
            // cancel, which still ends the run.
            try
            {
                var nbytes = await host.GetAsync(Host.Sibling(ManifestUrl, "news.json"), ct);
                News = JsonSerializer.Deserialize<List<NewsItem>>(nbytes, Manifest.Json) ?? new();
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Log.Write("news.json: " + ex.Message);
            }

            bool replaced = false;
            if (AllowSelfUpdate && Remote.Patcher is not null)
            {
                try { replaced = await SelfUpdateAsync(host, res, ct); }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    Log.Write($"self: could not replace the patcher ({ex.Message}) - carrying on with this version; next start tries again");
                    // A .new left by the failed attempt would otherwise wait for the next start's
                    // cleanup.
                    try { File.Delete(Environment.ProcessPath + ".new"); } catch { }
                }
            }
            if (replaced)
            {
                res.State = State.PatcherUpdate;
                return res;
            }

            // Captured now, because WriteLocalAsync replaces Local before the headline is needed.
            bool fresh = Local is null;
            var checkSw = Stopwatch.StartNew();
            var plan = await PlanAsync(repair, res, ct);
            res.CheckSeconds = checkSw.Elapsed.TotalSeconds;
            Log.Write($"plan: {plan.Touch.Count} files to touch, {plan.Fetch.Count} chunks to fetch, {Fmt(plan.BytesToFetch)} to fetch ({plan.CacheHits} chunks from the cache, {plan.LocalHits} from local files); {plan.Ok} files already match; checked in {res.CheckSeconds:F2} s");
            res.FilesTouched = plan.Touch.Count;
            res.ChunksToFetch = plan.Fetch.Count;
            res.BytesToFetch = plan.BytesToFetch;
            res.ChunksFromCache = plan.CacheHits;
            res.ChunksFromLocalFiles = plan.LocalHits;

            if (plan.Touch.Count == 0)
            {
                // Already current. Still make sure the local manifest is the remote one, and clear
                // any trace of an interrupted run.
                var unchanged = Local!;
                // The plan's stats are used, so files that already match are not hashed a second
                // time.
                await WriteLocalAsync(plan.Mtimes, res, ct);
                ClearWork();
                // Deletes files the previous local manifest listed that the new build no longer
                // has.
                RemoveStale(unchanged);
                res.FilesVerified = Remote.Files.Count;
                Ready(res, repair, sw);
                return res;
            }

            // Free space: can we fit the work? The chunk cache and the tree we're rewriting both
            // live here, so we need the bytes to fetch + the largest file for the staging copy.
            var root = Path.GetPathRoot(InstallDir) ?? InstallDir;
            // For example, 300 MB to fetch plus a largest touched file of 2 GB needs 2.3 GB free.
            long need = plan.BytesToFetch + plan.LargestFile;
            long free;
            try { free = new DriveInfo(root).AvailableFreeSpace; }
            catch { free = long.MaxValue; }
            if (free < need)
            {
                var drive = root.TrimEnd('\\', '/');
                Log.Write($"NO ROOM: needs {Fmt(need)} free on {drive}, {Fmt(free)} available");
                Report(State.NoRoom, $"Needs {Fmt(need)} free on {drive}, {Fmt(free)} available.",
                       fraction: null, playLive: false, playLabel: "NO ROOM", red: true);
                res.State = State.NoRoom;
                res.Seconds = sw.Elapsed.TotalSeconds;
                return res;
            }

            // Checked before the download and again after it, because the game can be started
            // while chunks are arriving.
            if (!await GameClosedAsync(res, ct)) return res;

            var fetchSw = Stopwatch.StartNew();
            var headline = fresh ? "Installing Tallevel Online (" + Fmt(Remote.TotalBytes) + ")" : "Downloading";
            await FetchAsync(host, plan.Fetch, fresh ? State.Installing : State.Updating, headline, fresh, res, plan.Ok, ct);
            res.FetchSeconds = fetchSw.Elapsed.TotalSeconds;
            Log.Write($"fetched {res.ChunksFetched} chunks, {Fmt(res.BytesFetched)} ({Fmt(res.WireBytes)} on the wire) in {res.FetchSeconds:F1} s = {Fmt((long)(res.WireBytes / Math.Max(0.001, res.FetchSeconds)))}/s");

            if (!await GameClosedAsync(res, ct)) return res;

            await AssembleAsync(plan, res, ct);

            // Kept before WriteLocalAsync swaps in the new manifest, so RemoveStale sees the old
            // file list.
            var before = Local;
            await WriteLocalAsync(plan.Mtimes, res, ct);
            ClearWork();
            RemoveStale(before);
            res.FilesVerified = Remote.Files.Count;
            if (repair)
            {
                foreach (var w in plan.Touch)
                    res.Repaired.Add(w.Remote.Path);
            }
            Ready(res, repair, sw);
            return res;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            res.State = State.Error;
            res.Error = "cancelled";
            Log.Write("cancelled");
            return res;
        }
        catch (OperationCanceledException ex)
        {
            // Not cancelled here: the update host stopped answering. The install is not this
            // build, so PLAY stays off.
            res.State = State.Error;
            res.Error = "timed out: " + ex.Message;
            res.Seconds = sw.Elapsed.TotalSeconds;
            Log.Write("TIMED OUT: " + ex);
            Report(State.Error,
                "The update host stopped answering. Check your connection, then press REPAIR to try again.",
                playLive: false, playLabel: "OFFLINE", red: true);
            return res;
        }
        catch (Exception ex)
        {
            res.State = State.Error;
            res.Error = ex.Message;
            res.Seconds = sw.Elapsed.TotalSeconds;
            Log.Write("ERROR: " + ex);
            Report(State.Error, ex.Message,
                   playLive: false, playLabel: "UPDATING", red: true);
            return res;
        }
    }

    void Ready(RunResult res, bool repair, Stopwatch sw)
    {
        res.State = State.Ready;
        res.PlayLive = true;
        res.LocalBuild = Local?.Build;
        res.Seconds = sw.Elapsed.TotalSeconds;
        string detail;
        if (repair)
            detail = res.Repaired.Count > 0
                ? $"Repaired {res.Repaired.Count} file{(res.Repaired.Count == 1 ? "" : "s")}: {NameList(res.Repaired)}"
                : $"All {Remote!.Files.Count:N0} files match build {Manifest.Short(Remote.Build)}.";
        else
            detail = $"Up to date   {Remote!.Files.Count:N0} files verified · build {Manifest.Short(Remote.Build)}";
        Log.Write("READY: " + detail + $" ({res.Seconds:F2} s)");
        Report(State.Ready, detail, "", 1, true, "PLAY");
    }

    static string NameList(List<string> names)
    {
        // Up to five file names are shown without their folders, then a count of the rest.
        var show = string.Join(", ", names.Take(5).Select(n => n.Contains('/') ? n[(n.LastIndexOf('/') + 1)..] : n));
        return names.Count <= 5 ? show : show + " and " + (names.Count - 5) + " more";
    }

    async Task<RunResult> OfflineAsync(RunResult res, Stopwatch sw, CancellationToken ct)
    {
        res.State = State.Offline;
        if (Local is null)
        {
            Report(State.Offline,
                "Could not reach the update host. Nothing is installed here yet.",
                "", 0, false, "OFFLINE", red: true);
            res.Seconds = sw.Elapsed.TotalSeconds;
            return res;
        }

        // Re-verify what's on disk against what we last built: size, then the recorded stat,
        // and a hash only where the stat changed.
        var mismatched = await VerifyLocalAsync(res, ct);
        string v = Manifest.Short(Local.Build);
        if (mismatched.Count == 0)
        {
            var latest = LatestSeen();
            // The note only appears when a verified manifest once named a different build.
            string note = !string.IsNullOrEmpty(latest) && latest != Local.Build
                ? " — you can play, but the server may want build " + Manifest.Short(latest) + "."
                : " — you can play.";
            res.PlayLive = true;
            res.FilesVerified = Local.Files.Count;
            Report(State.Offline, "Could not reach the update host. Your install (build " + v + ") is verified" + note,
                   "", 1, true, "PLAY", red: true);
        }
        else
        {
            Report(State.VerifyFailed,
                $"Could not reach the update host, and {mismatched.Count} file{(mismatched.Count == 1 ? "" : "s")} do not match build {v}: {NameList(mismatched)}",
                "", 0, false, "OFFLINE", red: true);
        }
        res.Seconds = sw.Elapsed.TotalSeconds;
        return res;
    }

    async Task<RunResult> RefusedAsync(RunResult res, Stopwatch sw, CancellationToken ct)
    {
        res.State = State.Refused;
        // A refused manifest downloaded nothing and changed nothing. If the local install is
        // intact, the old game still plays; say so.
        bool intact = false;
        if (Local is not null)
        {
            // Only a full verify allows PLAY after a refusal, since nothing new was installed.
            intact = (await VerifyLocalAsync(res, ct)).Count == 0;
            if (intact) res.FilesVerified = Local.Files.Count;
        }
        res.PlayLive = intact;
        Report(State.Refused, "The update could not be verified and was not installed.",
               "", intact ? 1 : 0, intact, intact ? "PLAY" : "REFUSED", red: true);
        res.Seconds = sw.Elapsed.TotalSeconds;
        return res;
    }

    /// <summary>Size, then the recorded mtime, then a hash. Returns the bad paths.</summary>
    async Task<List<string>> VerifyLocalAsync(RunResult res, CancellationToken ct)
    {
        var bad = new List<string>();
        int i = 0, n = Local!.Files.Count;
        foreach (var f in Local.Files)
        {
            if (++i % 100 == 0)
                Report(_last.State, $"Checking files  {i:N0} / {n:N0}", "", 0.1 * i / n);
            var fi = new FileInfo(FullPath(f.Path));
            if (!fi.Exists || fi.Length != f.Size) { bad.Add(f.Path); continue; }
            // A matching recorded stat skips the hash. A file without a recorded stat is always
            // hashed.
            if (f.Mtime is not null && f.Mtime == fi.LastWriteTimeUtc.ToFileTimeUtc()) continue;
            var h = await HashFileAsync(fi.FullName, ct);
            if (!string.Equals(h, f.Sha256, StringComparison.OrdinalIgnoreCase)) bad.Add(f.Path);
        }
        return bad;
    }

    // ---- self-update -------------------------------------------------------

    async Task<bool> SelfUpdateAsync(Host host, RunResult res, CancellationToken ct)
    {
        var own = Environment.ProcessPath;
        // Only a process running under this exact file name replaces itself. Under any other name
        // the self-update is skipped.
        if (own is null || !Path.GetFileName(own).Equals(PatchKeys.PatcherExe, StringComparison.OrdinalIgnoreCase))
            return false;
        var p = Remote!.Patcher!;
        var ourSha = await HashFileAsync(own, ct);
        // Local hashes are lowercase hex, and the manifest's case is not assumed, so the
        // comparison ignores case.
        if (string.Equals(ourSha, p.Sha256, StringComparison.OrdinalIgnoreCase))
            return false;

        Log.Write($"self: our sha {ourSha[..12]} != manifest's patcher {p.Sha256[..12]} ({Fmt(p.Size)}, version {p.Version ?? "?"}) - updating the patcher");
        Report(State.PatcherUpdate, "Updating the patcher...", "", 0.05, false, "UPDATING");

        // Chunks already cached are skipped, and a chunk that repeats within the patcher is
        // fetched once.
        var need = p.Chunks.Where(c => !CacheHas(c)).GroupBy(c => c.Sha256).Select(g => g.First()).ToList();
        // Quiet: the label stays "Updating the patcher" without a byte count.
        await FetchAsync(host, need, State.PatcherUpdate, "Updating the patcher", false, res, 0, ct, quiet: true);

        var fresh = own + ".new";
        // Assembly checks each chunk and the whole file against the manifest before anything is
        // renamed. A bad build never takes the patcher's name.
        await AssembleFileAsync(fresh, p.Chunks, p.Sha256, ct, null);

        // Windows will not let a running executable be overwritten, but it will let it be
        // renamed. Once it has been renamed the filename is free, and the new build is put
        // there under the same name.
        var old = SetAsideName(own);
        File.Move(own, old);                 // move off the canonical name; frees it for the new one
        // If the new file cannot take the name, the old binary is moved back so the patcher still
        // starts next time.
        try { File.Move(fresh, own); }
        catch
        {
            try { File.Move(old, own); } catch { /* nothing left to restore */ }
            throw;
        }

        Log.Write("self: replaced Patcher.exe; restarting");
        var psi = new ProcessStartInfo(own) { WorkingDirectory = Path.GetDirectoryName(own)!, UseShellExecute = false };
        foreach (var a in RestartArgs) psi.ArgumentList.Add(a);

        // Environment.Exit does not return, so only a run that could not start the successor
        // reaches the code below.
        if (Interactive) { Process.Start(psi); Environment.Exit(0); }
        else
        {
            // Same argv, no player: run the successor in this console, relay what it prints,
            // and exit with its exit code.
            psi.RedirectStandardOutput = true;
            var child = Process.Start(psi)!;
            string? ln;
            while ((ln = await child.StandardOutput.ReadLineAsync()) is not null)
            {
                try { Console.Out.WriteLine(ln); Console.Out.Flush(); } catch { }
            }
            await child.WaitForExitAsync();
            Environment.Exit(child.ExitCode);
        }
        return true;
    }

    /// <summary>
    /// The name the running patcher is moved to before the new build takes its name: .old,
    /// .old1, ... - the first that is free or can be freed.
    /// </summary>
    static string SetAsideName(string own)
    {
        // The first 100 set-aside names are tried, then a tick-stamped name, which in practice is
        // unused.
        for (int i = 0; i < 100; i++)
        {
            var candidate = i == 0 ? own + ".old" : own + ".old" + i;
            if (!File.Exists(candidate)) return candidate;
            try { File.Delete(candidate); return candidate; }
            catch { /* something else has it too; try the next one */ }
        }
        return own + ".old-" + DateTime.UtcNow.Ticks;
    }

    /// <summary>
    /// Remove the binaries a previous update set aside (RenriDex.exe.old, .old1, ...) and a
    /// half-made .new. Best-effort: anything still running holds its file, and that is simply
    /// kept until the next run, when that process is long gone.
    /// </summary>
    void DeleteOldPatcher()
    {
        var own = Environment.ProcessPath;
        if (own is null) return;
        var dir = Path.GetDirectoryName(own)!;
        var name = Path.GetFileName(own);
        string[] old;
        try { old = Directory.GetFiles(dir, name + ".old*"); }
        catch { return; }
        foreach (var file in old)
        {
            bool gone = false;
            // Up to five tries 200 ms apart, about a second in all, give a predecessor that is
            // still exiting time to let go of its file.
            for (int a = 0; a < 5 && !gone; a++)
            {
                try { File.Delete(file); gone = true; Log.Write("deleted " + file); }
                catch { Thread.Sleep(200); }
            }
            if (!gone) Log.Write($"could not delete {file} yet (an older patcher still has it open); next start");
        }
        try
        {
            if (File.Exists(own + ".new")) { File.Delete(own + ".new"); Log.Write("deleted a half-made " + own + ".new"); }
        }
        catch { }
    }

    // ---- the plan ----------------------------------------------------------

    sealed class Work
    {
        public FileEntry Remote = null!;
        public FileEntry? LocalEntry;
        public bool LocalTrusted;
        public bool Exists;
    }

    sealed class Plan
    {
        public readonly List<Work> Touch = new();
        public readonly List<ChunkRef> Fetch = new();
        public readonly Dictionary<string, Source> Sources = new();
        public long BytesToFetch, LargestFile;
        public int Ok, CacheHits, LocalHits;
        public readonly Dictionary<string, long> Mtimes = new();
    }

    async Task<Plan> PlanAsync(bool repair, RunResult res, CancellationToken ct)
    {
        var plan = new Plan();
        var localByPath = new Dictionary<string, FileEntry>();
        if (Local is not null)
            foreach (var f in Local.Files) localByPath[f.Path] = f;

        // chunk hash -> a place on disk that already has those bytes; volatile when that file
        // is one the install is about to rewrite.
        var index = new Dictionary<string, (string Path, long Off, bool Volatile)>();

        int i = 0, n = Remote!.Files.Count;
        var phase = repair ? State.Repairing : State.Checking;
        foreach (var f in Remote.Files)
        {
            if (++i % 25 == 0 || i == n)
                Report(phase, $"Checking files  {i:N0} / {n:N0}", fraction: 0.1 * i / n);

            var full = FullPath(f.Path);
            var fi = new FileInfo(full);
            localByPath.TryGetValue(f.Path, out var localEntry);
            bool exists = fi.Exists;
            long mtime = exists ? fi.LastWriteTimeUtc.ToFileTimeUtc() : 0;

            bool ok = false;
            bool localTrusted = false; // local manifest says these exact bytes are here, and the stat agrees

            // First branch: the stat matches the local manifest, so the recorded hash stands in
            // for hashing the file. Repair always skips this branch and hashes instead.
            if (exists && fi.Length == f.Size && !repair && localEntry is not null
                && localEntry.Mtime == mtime && localEntry.Size == f.Size)
            {
                localTrusted = true;
                ok = string.Equals(localEntry.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            else if (exists && fi.Length == f.Size)
            {
                var h = await HashFileAsync(full, ct);
                ok = string.Equals(h, f.Sha256, StringComparison.OrdinalIgnoreCase);
                localTrusted = localEntry is not null && string.Equals(h, localEntry.Sha256, StringComparison.OrdinalIgnoreCase);
                if (!ok) Log.Write($"mismatch: {f.Path} hashes {h[..12]}, build {Remote.Build} wants {f.Sha256[..12]}");
            }
            else if (exists && localEntry is not null && fi.Length == localEntry.Size && !repair
                     && localEntry.Mtime == mtime)
            {
                localTrusted = true;
            }
            else if (exists && localEntry is not null && fi.Length == localEntry.Size)
            {
                var h = await HashFileAsync(full, ct);
                localTrusted = string.Equals(h, localEntry.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            else if (!exists) { Log.Write($"missing: {f.Path}"); }
            else { Log.Write($"size: {f.Path} is {fi.Length} bytes, build {Remote.Build} wants {f.Size}"); }

            if (ok)
            {
                plan.Ok++;
                plan.Mtimes[f.Path] = mtime;
                foreach (var c in f.Chunks)
                    index.TryAdd(c.Sha256, (f.Path, c.Off, false));
                continue;
            }

            plan.Touch.Add(new Work { Remote = f, LocalEntry = localEntry, LocalTrusted = localTrusted, Exists = exists });

            // Chunks from a touched file are volatile. The file will be truncated during assembly,
            // so AssembleAsync copies them into the cache first.
            if (localTrusted && localEntry is not null)
                foreach (var c in localEntry.Chunks)
                    index.TryAdd(c.Sha256, (f.Path, c.Off, true));

            // A damaged install keeps almost all of its bytes: walk the remote chunk list through the
            // on-disk file and harvest every chunk that is still there. This is what turns
            // "missing 12 MB" into a 12 MB download and a partial install into a 12 MB repair.
            if (exists && !localTrusted)
            {
                int hits = 0;
                foreach (var c in await ProbeChunksAsync(full, fi.Length, f.Chunks, ct))
                    if (index.TryAdd(c.Sha256, (f.Path, c.Off, true))) hits++;
                Log.Write($"probed {f.Path}: {hits} of {f.Chunks.Count} chunks of build {Remote.Build} are already in it");
            }

            // Only files that get rewritten count here, because only they need a staging copy.
            plan.LargestFile = Math.Max(plan.LargestFile, f.Size);
        }

        // Who supplies each chunk of the files we are rewriting?
        var want = new HashSet<string>();
        foreach (var w in plan.Touch)
            foreach (var c in w.Remote.Chunks)
            {
                // A chunk shared by several files, or repeated within one file, is planned and
                // fetched once.
                if (!want.Add(c.Sha256)) continue;
                // The cache is checked before local files: a cached chunk is read back at offset 0
                // and does not depend on a file staying unchanged.
                if (CacheHas(c))
                {
                    plan.Sources[c.Sha256] = new Source { Kind = "cache" };
                    plan.CacheHits++;
                }
                else if (index.TryGetValue(c.Sha256, out var src))
                {
                    plan.Sources[c.Sha256] = new Source
                    { Kind = "local", Path = src.Path, Off = src.Off, Volatile = src.Volatile };
                    plan.LocalHits++;
                }
                else
                {
                    plan.Sources[c.Sha256] = new Source { Kind = "fetch" };
                    plan.Fetch.Add(c);
                    plan.BytesToFetch += c.Len;
                }
            }
        return plan;
    }

    /// <summary>
    /// Which of these chunks are already in the file at their own offsets? They are read in
    /// offset order, and the first one that reaches past the end of the file ends the probe.
    /// </summary>
    static async Task<List<ChunkRef>> ProbeChunksAsync(string path, long length, List<ChunkRef> chunks, CancellationToken ct)
    {
        var found = new List<ChunkRef>();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, true);
        byte[]? buf = null;
        foreach (var c in chunks.OrderBy(x => x.Off))
        {
            // Chunks are taken in offset order, so every later one starts at the same offset or
            // beyond. A file that is too short ends the probe here.
            if (c.Off + c.Len > length) break;
            if (buf is null || buf.Length < c.Len) buf = new byte[c.Len];
            fs.Seek(c.Off, SeekOrigin.Begin);
            await fs.ReadExactlyAsync(buf.AsMemory(0, (int)c.Len), ct);
            if (string.Equals(Convert.ToHexString(SHA256.HashData(buf.AsSpan(0, (int)c.Len))), c.Sha256, StringComparison.OrdinalIgnoreCase))
                found.Add(c);
        }
        return found;
    }

    // ---- fetching ----------------------------------------------------------

    sealed class FetchCounters
    {
        public long Bytes, Wire;
        public int Chunks;
        public readonly List<(DateTime T, long W)> Samples = new();
    }

    // Paces chunk requests. A 429/503 is not a fault of this client: it is the host telling us
    // to slow down. The chunk is not dropped; the rate drops, holds for the time the host asked
    // for, and climbs back while requests go through clean. Hosts on .r2.dev are paced from
    // the start.
    sealed class Governor
    {
        public const double RateCap = 40.0;

        readonly object _lock = new();
        readonly Action<string> _log;
        DateTime _nextStart = DateTime.MinValue;
        DateTime _pauseUntil = DateTime.MinValue;
        DateTime _lastRefusal = DateTime.MinValue;
        double _rate;
        double _rateCeiling;
        int _clean;
        public int Throttled;

        public Governor(bool paced, Action<string> log)
        {
            _log = log;
            _rate = _rateCeiling = paced ? RateCap : double.PositiveInfinity;
        }

        public static bool IsRateLimitedHost(string manifestUrl)
            => Uri.TryCreate(manifestUrl, UriKind.Absolute, out var u)
               && u.Host.EndsWith(".r2.dev", StringComparison.OrdinalIgnoreCase);

        public double Rate { get { lock (_lock) return _rate; } }
        public bool RecentlyThrottled { get { lock (_lock) return (DateTime.UtcNow - _lastRefusal).TotalSeconds < 3; } }

        public async Task EnterAsync(CancellationToken ct)
        {
            while (true)
            {
                TimeSpan wait;
                lock (_lock)
                {
                    var now = DateTime.UtcNow;
                    var at = _nextStart > now ? _nextStart : now;
                    if (_pauseUntil > at) at = _pauseUntil;
                    // This claims a start slot and spaces the next one 1/rate later. At 40
                    // requests/s that is 25 ms. With an infinite rate the gap is zero, so unpaced
                    // hosts never wait here.
                    if (at <= now) { _nextStart = now + TimeSpan.FromSeconds(1.0 / _rate); break; }
                    wait = at - now;
                }
                // Sleeping in slices of at most 250 ms means a pause extended by a later refusal,
                // or a cancellation, is noticed soon.
                if (wait > TimeSpan.FromMilliseconds(250)) wait = TimeSpan.FromMilliseconds(250);
                await Task.Delay(wait, ct);
            }
        }

        public void Clean()
        {
            lock (_lock)
            {
                _clean++;
                // Recovery is slow on purpose: one more request per second for every 50 clean
                // chunks, and never above the ceiling set by the last refusal.
                if (_clean >= 50 && _rate < _rateCeiling) { _rate = Math.Min(_rateCeiling, _rate + 1); _clean = 0; }
            }
        }

        public void Refused(TimeSpan? retryAfter, string sha, int status)
        {
            lock (_lock)
            {
                Throttled++;
                var now = DateTime.UtcNow;
                // No usable Retry-After means a 1 s hold. Anything the host asks for is capped at
                // 30 s.
                var hold = retryAfter is { } r && r > TimeSpan.Zero ? r : TimeSpan.FromSeconds(1);
                if (hold > TimeSpan.FromSeconds(30)) hold = TimeSpan.FromSeconds(30);
                // Parallel requests that are refused together count as one event. Only the first
                // refusal in a 1 s window cuts the rate, so a burst of 429s does not drive it down
                // to the floor.
                bool first = (now - _lastRefusal).TotalSeconds > 1;
                _lastRefusal = now;
                _clean = 0;
                if (first)
                {
                    // For example, paced at 40/s the rate becomes 20 with a ceiling of 32. An
                    // unpaced fetch is treated as if it ran at 80/s, so it drops to 40 with a
                    // ceiling of 64. Neither value ever goes below 4.
                    var was = double.IsPositiveInfinity(_rate) ? 80.0 : _rate;
                    _rateCeiling = Math.Max(4, was * 0.8);
                    _rate = Math.Max(4, was / 2);
                    _log($"host says slow down (HTTP {status} on chunk {sha[..12]}): {was:F0} -> {_rate:F0} requests/s (ceiling {_rateCeiling:F0}), holding {hold.TotalSeconds:F1} s");
                }
                // The 0–400 ms of jitter spreads out the requests that were all held, so they do
                // not resume in the same instant. The pause only ever moves later.
                var resume = now + hold + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 400));
                if (resume > _pauseUntil) _pauseUntil = resume;
            }
        }
    }

    async Task FetchAsync(Host host, List<ChunkRef> list, State state, string headline,
                          bool fresh, RunResult res, int filesDone, CancellationToken ct,
                          bool quiet = false)
    {
        if (list.Count == 0) return;
        long total = list.Sum(c => c.Len);
        var counters = new FetchCounters();
        // Settings.Parallel bounds how many requests are in flight. The governor bounds how often
        // a new one starts. Each fetch starts with a fresh governor.
        var sem = new SemaphoreSlim(Settings.Parallel);
        var gov = new Governor(Governor.IsRateLimitedHost(ManifestUrl), Log.Write);
        using var ticker = new CancellationTokenSource();
        int filesTotal = Remote!.Files.Count, killed = 0;

        async Task Tick()
        {
            while (!ticker.IsCancellationRequested)
            {
                UpdateProgress();
                try { await Task.Delay(200, ticker.Token); } catch { }
            }
        }

        void UpdateProgress()
        {
            // Bar bands: checking fills 0–0.1, a normal fetch 0.1–0.9 and installing 0.9–1. A
            // quiet fetch stays within 0.05–0.1.
            double byteF = total > 0 ? (double)counters.Bytes / total : 1.0;
            // A quiet fetch (the patcher's own update) stays in the first tenth of the bar.
            double f = quiet ? 0.05 + 0.05 * byteF : 0.1 + 0.8 * byteF;
            var now = DateTime.UtcNow;
            // The rate is measured over the last 3 s of wire-byte samples. A span under 0.2 s is
            // ignored, so the first tick shows no speed.
            lock (counters.Samples) { counters.Samples.Add((now, counters.Wire)); counters.Samples.RemoveAll(s => (now - s.T).TotalSeconds > 3); }
            double wireRate = 0;
            lock (counters.Samples)
                if (counters.Samples.Count >= 2)
                {
                    var a = counters.Samples[0]; var b = counters.Samples[^1];
                    double span = (b.T - a.T).TotalSeconds;
                    if (span > 0.2) wireRate = (b.W - a.W) / span;
                }

            string eta = "";
            if (wireRate > 0 && counters.Bytes > 0)
            {
                // ETA from the wire-to-content ratio we have seen so far.
                double ratio = (double)counters.Wire / counters.Bytes;
                double etaSec = (total - counters.Bytes) * ratio / wireRate;
                eta = " · " + Words(etaSec) + " left";
            }
            // A fresh install shows how much of the whole download has arrived.
            var bottom = (fresh | quiet) ? headline : $"{headline} {Fmt(counters.Bytes)} of {Fmt(total)}";
            // A fresh install replaces the line built just above with a wider-spaced one that
            // always carries the byte count.
            if (fresh)
                bottom = $"{headline}   {Fmt(counters.Bytes)} of {Fmt(total)}";
            var line2 = (wireRate > 0 ? $"{wireRate / 1.048576e6:F1} MB/s" : "") + eta
                      + $" · {filesDone:N0} / {filesTotal:N0} files";
            if (gov.RecentlyThrottled) line2 += " · slowed by the host";
            Report(state, bottom, line2.TrimStart(' ', '·'), f, false,
                   state == State.PatcherUpdate ? "UPDATING" : state == State.Installing ? "INSTALLING" : "UPDATING");

            // The kill hook fires from both the ticker and the chunk path. The Exchange makes sure
            // only one of them kills the process.
            if (KillAtPercent >= 0 && byteF * 100.0 >= KillAtPercent
                && Interlocked.Exchange(ref killed, 1) == 0)
            {
                Log.Write($"KILL hook: {byteF * 100.0:F0} % of the fetch, {counters.Chunks} chunks on disk - killing this process now");
                Process.GetCurrentProcess().Kill();
            }
        }

        var ticking = Task.Run(Tick);
        var tasks = list.Select(async c =>
        {
            await sem.WaitAsync(ct);
            try
            {
                var comp = await FetchChunkAsync(host, gov, c, ct);
                long now = Interlocked.Add(ref counters.Bytes, c.Len);
                Interlocked.Add(ref counters.Wire, comp);
                Interlocked.Increment(ref counters.Chunks);
                // This compares in integers (now × 100 against percent × total) so no rounding
                // decides the moment of the kill.
                if (KillAtPercent >= 0 && total > 0 && now * 100 >= KillAtPercent * total
                    && Interlocked.Exchange(ref killed, 1) == 0)
                {
                    Log.Write($"KILL hook: {now * 100.0 / total:F0} % of the fetch, {counters.Chunks} chunks on disk - killing this process now");
                    Process.GetCurrentProcess().Kill();
                }
            }
            finally { sem.Release(); }
        }).ToList();

        // The ticker is stopped even when a chunk fails, so its loop never outlives the fetch.
        try { await Task.WhenAll(tasks); }
        finally { ticker.Cancel(); await ticking; }
        UpdateProgress();
        res.ChunksFetched += counters.Chunks;
        res.BytesFetched += counters.Bytes;
        res.WireBytes += counters.Wire;
        res.Throttled += gov.Throttled;
        if (gov.Throttled > 0)
            Log.Write($"fetch: the host refused {gov.Throttled} requests (HTTP 429); ended paced at {gov.Rate:F0} requests/s of {Governor.RateCap:F0}");
    }

    async Task<long> FetchChunkAsync(Host host, Governor gov, ChunkRef c, CancellationToken ct)
    {
        byte[]? comp = null;
        Exception? last = null;
        var url = Host.ChunkUrl(ManifestUrl, c.Sha256);
        int attempt = 1, refusals = 0;
        // Only failures other than throttling use up the three attempts. Throttling has its own
        // limit of 200 refusals per chunk.
        while (attempt <= 3)
        {
            // Throttling is not a failed attempt: a 429 or 503 slows the governor down and the
            // chunk is asked for again.
            await gov.EnterAsync(ct);
            // Each request goes through the governor, including retries after a refusal.
            try { comp = await host.GetAsync(url, ct, 120, false); }
            catch (HostStatusException hx) when (hx.Status is 429 or 503)
            {
                gov.Refused(hx.RetryAfter, c.Sha256, hx.Status);
                if (++refusals > 200)
                    throw new IOException($"the host refused chunk {c.Sha256[..12]} {refusals} times (HTTP {hx.Status})", hx);
                continue;
            }
            // A local stop is not a chunk that failed to download.
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            // Any other failure of the attempt is retried, with the reason kept: the last one is
            // what the operator reads when the chunk gives up.
            catch (Exception ex) { last = ex; Log.Write($"chunk {c.Sha256[..12]} attempt {attempt}: {ex.Message}"); if (attempt < 3) await Task.Delay(TimeSpan.FromSeconds(1 << (attempt - 1)), ct); attempt++; continue; }
            try
            {
                var raw = new byte[c.Len];
                using (var dec = new Decompressor())
                {
                    // The output buffer is exactly the manifest length, so a chunk that unpacks to
                    // a different size is rejected.
                    int n = dec.Unwrap(comp, raw);
                    if (n != c.Len) throw new InvalidDataException($"chunk {c.Sha256[..12]} unpacked to {n} bytes, the manifest says {c.Len}");
                }
                var got = Sha256Hex(raw);
                if (!string.Equals(got, c.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"chunk {c.Sha256[..12]} hashed to {got[..12]} after unpacking");

                var path = CachePath(c.Sha256);
                // The temporary name includes the thread id so two writers never share a part
                // file. The move puts the chunk under its hash name whole, so the cache never
                // holds half a chunk under that name.
                var tmp = path + ".part" + Environment.CurrentManagedThreadId;
                await File.WriteAllBytesAsync(tmp, raw, ct);
                File.Move(tmp, path, overwrite: true);
                gov.Clean();
                // The compressed length is what the wire counters and the ETA ratio use.
                return comp.Length;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { last = ex; Log.Write($"chunk {c.Sha256[..12]} attempt {attempt}: {ex.Message}"); if (attempt < 3) await Task.Delay(TimeSpan.FromSeconds(1 << (attempt - 1)), ct); attempt++; }
            comp = null;
        }
        throw new IOException("could not fetch chunk " + c.Sha256[..12] + " after 3 tries: " + last?.Message, last);
    }

    // ---- assemble ----------------------------------------------------------

    async Task AssembleAsync(Plan plan, RunResult res, CancellationToken ct)
    {
        // Chunks harvested *out of* the file we are about to rewrite are read now, into the cache,
        // before any file is truncated. Copying them out during assembly would read a file that is
        // already half-rewritten.
        foreach (var (sha, src) in plan.Sources)
        {
            if (src.Kind != "local" || !src.Volatile) continue;
            var c = plan.Touch.SelectMany(w => w.Remote.Chunks).First(x => x.Sha256 == sha);
            var raw = new byte[c.Len];
            using (var fs = File.OpenRead(FullPath(src.Path)))
            {
                fs.Seek(src.Off, SeekOrigin.Begin);
                await fs.ReadExactlyAsync(raw, ct);
            }
            if (!string.Equals(Sha256Hex(raw), sha, StringComparison.OrdinalIgnoreCase))
            {
                // The file changed under us, or the mtime lied (FAT, a copied tree). The chunk is
                // worth fetching instead of failing the repair.
                Log.Write($"local chunk {sha[..12]} in {src.Path} did not hash; will fetch it");
                // Marking the source as a fetch also sends assembly to the cache for it, where the
                // download below puts it.
                src.Kind = "fetch";
                plan.Fetch.Add(c);
                continue;
            }
            await File.WriteAllBytesAsync(CachePath(sha), raw, ct);
            src.Kind = "cache";
        }

        // The planned chunks were already fetched into the cache. Only the chunks sent back to the
        // fetch list just above can still be missing, so the CacheHas filter keeps anything
        // fetched once from being fetched again.
        var need = plan.Fetch.Where(c => plan.Sources[c.Sha256].Kind == "fetch" && !CacheHas(c)).ToList();
        if (need.Count > 0)
            using (var host = new Host(Settings.DownloadLimit))
                await FetchAsync(host, need, State.Updating, "Downloading", false, res, plan.Ok, ct);

        int i = 0, n = plan.Touch.Count;
        foreach (var w in plan.Touch)
        {
            i++;
            Report(State.Assembling, $"Installing  {i:N0} / {n:N0} files", fraction: 0.9 + 0.1 * (i - 1) / n,
                   playLive: false, playLabel: "UPDATING");
            var real = FullPath(w.Remote.Path);
            var staged = Path.Combine(StagingDir, w.Remote.Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);

            await AssembleFileAsync(staged, w.Remote.Chunks, w.Remote.Sha256, ct, sha =>
            {
                var s = plan.Sources[sha];
                // A non-volatile local source sits in a file that is not being rewritten, so it is
                // read in place at its offset. Cache files hold exactly one chunk, which starts at
                // offset 0.
                return s.Kind == "local" ? (FullPath(s.Path), s.Off) : (CachePath(sha), 0L);
            });

            Directory.CreateDirectory(Path.GetDirectoryName(real)!);
            try { File.Move(staged, real, overwrite: true); }
            catch (IOException ex)
            {
                // The game is running, or a scanner holds the file, or the drive is gone. The
                // live path is never touched until the new content is whole.
                throw new IOException($"Could not replace {w.Remote.Path}: {ex.Message} (is the game running?)", ex);
            }
            // Only now is the file what the manifest says it is, so only now does the stat
            // that records it go on record.
            plan.Mtimes[w.Remote.Path] = new FileInfo(real).LastWriteTimeUtc.ToFileTimeUtc();
            Log.Write($"installed {w.Remote.Path} ({Fmt(w.Remote.Size)}, {w.Remote.Chunks.Count} chunks)");
        }
        Report(State.Assembling, $"Installing  {n:N0} / {n:N0} files", fraction: 1,
               playLive: false, playLabel: "UPDATING");
    }

    async Task AssembleFileAsync(string target, List<ChunkRef> chunks, string sha256,
                                 CancellationToken ct, Func<string, (string Path, long Off)>? srcResolver)
    {
        // The whole-file hash is built from the same bytes that are written, so what is checked is
        // exactly what lands on disk.
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var outFs = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true))
        {
            foreach (var c in chunks)
            {
                var (path, off) = srcResolver?.Invoke(c.Sha256) ?? (CachePath(c.Sha256), 0L);
                // Re-verify as we read back: a cache file truncated by a killed previous run must
                // fail here, not as a quiet wrong byte inside the game.
                var raw = new byte[c.Len];
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true))
                {
                    fs.Seek(off, SeekOrigin.Begin);
                    await fs.ReadExactlyAsync(raw, ct);
                }
                if (!string.Equals(Sha256Hex(raw), c.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"chunk {c.Sha256[..12]} at {path}+{off} does not hash to its name");
                whole.AppendData(raw);
                await outFs.WriteAsync(raw, ct);
            }
        }
        var dh = Convert.ToHexString(whole.GetHashAndReset()).ToLowerInvariant();
        if (!string.Equals(dh, sha256, StringComparison.OrdinalIgnoreCase))
        {
            // A file that assembles wrong is deleted, so it is never left looking finished.
            try { File.Delete(target); } catch { }
            throw new InvalidDataException($"{Path.GetFileName(target)} assembled to {dh[..12]}, the manifest says {sha256[..12]}");
        }
    }

    // ---- record what is on disk now ----------------------------------------

    async Task WriteLocalAsync(Dictionary<string, long> mtimes, RunResult res, CancellationToken ct)
    {
        var local = new Manifest
        {
            Schema = Remote!.Schema,
            Build = Remote.Build,
            Published = Remote.Published,
            Exe = Remote.Exe,
            LaunchArgs = Remote.LaunchArgs,
            MinBuild = Remote.MinBuild,
            Tagline = Remote.Tagline,
            Patcher = Remote.Patcher,
        };
        // Every file gets a fresh stat here; one whose stat is not the one the plan or the
        // install recorded is hashed again.
        int i = 0, n = Remote.Files.Count;
        foreach (var f in Remote.Files)
        {
            i++;
            var full = FullPath(f.Path);
            var fi = new FileInfo(full);
            if (!fi.Exists || fi.Length != f.Size)
                throw new IOException($"after the install, {f.Path} is {(fi.Exists ? fi.Length + " bytes" : "missing")}; the manifest says {f.Size}");
            long mtime = fi.LastWriteTimeUtc.ToFileTimeUtc();
            // Files the plan or the install recorded with this stat are trusted. Anything else,
            // such as a file touched since, is hashed again before it is recorded.
            if (!mtimes.TryGetValue(f.Path, out var known) || known != mtime)
            {
                var h = await HashFileAsync(fi.FullName, ct);
                if (!string.Equals(h, f.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException($"after the install, {f.Path} hashes to {h[..12]}; the manifest says {f.Sha256[..12]}");
            }
            local.Files.Add(f.CloneForLocal(mtime));
            if (i % 200 == 0) Report(_last.State, $"Verifying  {i:N0} / {n:N0} files", fraction: _last.Fraction);
        }

        // Writing to a temporary file and moving it means a crash leaves the old local manifest
        // whole, never half of the new one.
        var tmp = LocalManifestPath + ".tmp";
        await File.WriteAllBytesAsync(tmp, local.ToJson(), ct);
        File.Move(tmp, LocalManifestPath, overwrite: true);
        Local = local;
        Log.Write($"local manifest written: build {local.Build}, {local.Files.Count} files");
    }

    void RemoveStale(Manifest? before)
    {
        if (before is null || Remote is null) return;
        var now = new HashSet<string>(Remote.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        int removed = 0;
        var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in before.Files)
        {
            // Paths that could point outside the install are never deleted, whatever the old
            // manifest says.
            if (now.Contains(f.Path) || f.Path.Contains("..") || f.Path.Contains(':') || f.Path.StartsWith('/'))
                continue;
            var full = FullPath(f.Path);
            // The separator in the prefix keeps a sibling folder that shares the install folder's
            // name as a prefix from matching.
            if (!full.StartsWith(InstallDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                if (File.Exists(full)) { File.Delete(full); removed++; dirs.Add(Path.GetDirectoryName(full)!); }
            }
            catch (Exception ex) { Log.Write($"stale {f.Path}: {ex.Message}"); }
        }
        // Deepest folders first. Each walk goes up, deleting folders that are now empty, and stops
        // at the first non-empty one or at the install root.
        foreach (var d in dirs.OrderByDescending(d => d.Length))
            for (var p = d; p.Length > InstallDir.Length && p.StartsWith(InstallDir, StringComparison.OrdinalIgnoreCase); p = Path.GetDirectoryName(p)!)
            {
                try { if (Directory.Exists(p) && !Directory.EnumerateFileSystemEntries(p).Any()) Directory.Delete(p); else break; }
                catch { break; }
            }
        if (removed > 0) Log.Write($"removed {removed} file{(removed == 1 ? "" : "s")} the new build no longer has");
    }

    void ClearWork()
    {
        try { if (Directory.Exists(ChunkDir)) Directory.Delete(ChunkDir, recursive: true); }
        catch (Exception ex) { Log.Write("clear chunks: " + ex.Message); }
        try { if (Directory.Exists(StagingDir)) Directory.Delete(StagingDir, recursive: true); }
        catch (Exception ex) { Log.Write("clear staging: " + ex.Message); }
        // Recreated so the next run's chunk and staging writes find their folders.
        Directory.CreateDirectory(ChunkDir);
        Directory.CreateDirectory(StagingDir);
    }

    Manifest? LoadLocal()
    {
        try
        {
            // A missing or unreadable local manifest means a fresh install: every file is hashed
            // and nothing is removed as stale.
            if (!File.Exists(LocalManifestPath)) return null;
            return Manifest.Parse(File.ReadAllBytes(LocalManifestPath));
        }
        catch (Exception ex)
        {
            Log.Write("local manifest unreadable, treating as a fresh install: " + ex.Message);
            return null;
        }
    }

    // ---- the game ----------------------------------------------------------

    public bool GameRunning(out string? path)
    {
        path = null;
        var name = Path.GetFileNameWithoutExtension(ExeName);
        foreach (var p in Process.GetProcessesByName(name))
        {
            try
            {
                var f = p.MainModule?.FileName;
                if (f is not null && f.StartsWith(InstallDir, StringComparison.OrdinalIgnoreCase))
                {
                    path = f;
                    return true;
                }
                // A matching process whose path cannot be read is treated as the game, so files
                // are never replaced under a game that might be running.
                if (f is null) { path = "(access denied)"; return true; }
            }
            catch { path = "(access denied)"; return true; }
            finally { p.Dispose(); }
        }
        return false;
    }

    async Task<bool> GameClosedAsync(RunResult res, CancellationToken ct)
    {
        if (!GameRunning(out var path)) return true;
        Log.Write($"game running: {path} - waiting for it to close before anything is replaced");
        Report(State.GameOpen, "Close the game to update.",
               playLive: false, playLabel: "GAME RUNNING", red: true);
        if (!Interactive) { res.State = State.GameOpen; return false; }
        // Polled every 2 s until the game closes. Cancellation ends the wait.
        while (GameRunning(out _))
            await Task.Delay(2000, ct);
        Log.Write("game closed; continuing");
        return true;
    }

    /// <summary>Hand off to the game and let the caller close. The game is independent of us;
    /// leaving the patcher running while it starts would let the next update try to replace
    /// files the game is loading.</summary>
    public bool Play(out string error)
    {
        error = "";
        try
        {
            // The game starts through the shell, in the install folder, independent of this
            // process.
            var psi = new ProcessStartInfo(ExePath) { WorkingDirectory = InstallDir, UseShellExecute = true };
            var args = Remote?.LaunchArgs ?? Local?.LaunchArgs ?? new();
            foreach (var a in args) psi.ArgumentList.Add(a);
            Process.Start(psi);
            Log.Write($"PLAY: {ExePath} {string.Join(' ', args)}");
            return true;
        }
        catch (Exception ex)
        {
            error = $"Could not start {ExeName}: {ex.Message}";
            Log.Write("PLAY failed: " + ex.Message);
            return false;
        }
    }

    // ---- utilities ---------------------------------------------------------

    string FullPath(string rel) => Path.Combine(InstallDir, rel.Replace('/', Path.DirectorySeparatorChar));
    string CachePath(string sha) => Path.Combine(ChunkDir, sha);
    bool CacheHas(ChunkRef c)
    {
        var fi = new FileInfo(CachePath(c.Sha256));
        return fi.Exists && fi.Length == c.Len;
    }

    /// <summary>
    /// Ed25519 against the public key built into this patcher. Anything malformed is a signature
    /// that does not verify.
    /// </summary>
    public static bool VerifySignature(byte[] data, string sigBase64)
    {
        try
        {
            var s = Convert.FromBase64String(sigBase64);
            // An Ed25519 signature is always 64 bytes. Any other length fails without calling the
            // verifier.
            if (s.Length != 64) return false;
            var key = new Ed25519PublicKeyParameters(Convert.FromHexString(PatchKeys.PublicKeyHex), 0);
            var v = new Ed25519Signer();
            v.Init(false, key);
            v.BlockUpdate(data, 0, data.Length);
            return v.VerifySignature(s);
        }
        catch { return false; }
    }

    public static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, true);
        // Lowercase hex. Callers compare with case ignored anyway.
        return Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
    }

    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    static string Trunc(string s, int n) => s.Length > n ? s[..n] + "..." : s;

    public static string Fmt(long bytes)
    {
        // Binary units: 1 GB here means 2^30 bytes. For example, 1,610,612,736 bytes shows as "1.5
        // GB".
        if (bytes >= 1L << 30) return $"{bytes / 1.073741824e9:F1} GB";
        if (bytes >= 1L << 20) return $"{bytes / 1.048576e6:F1} MB";
        if (bytes >= 1L << 10) return $"{bytes / 1024.0:F0} KB";
        return $"{bytes} B";
    }

    public static string Words(double seconds)
    {
        // Under a minute the time is rounded to 5 s, never below 1, so 23 s shows as "about 25 s".
        // Minutes round up, so 61 s shows as "about 2 min".
        if (seconds < 60) return $"about {Math.Max(1, Math.Round(seconds / 5) * 5):0} s";
        if (seconds < 3600) return $"about {Math.Ceiling(seconds / 60):0} min";
        return $"about {seconds / 3600:0.#} h";
    }
}
