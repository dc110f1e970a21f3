/*
 * Keeps a reader child process running for the app's lifetime and connects it to the WPF
 * interface. RunLoop calls RunOnce over and over on a pool thread. Each run starts the reader with
 * redirected streams, reads one JSON document per stdout line and posts replies and snapshots to
 * the UI dispatcher. Commands go the other way as JSON lines on the reader's stdin through Send.
 * When a run ends, the loop waits three seconds before starting again, unless Restart asked for an
 * immediate restart or Dispose has stopped it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using MT5TradeManager.Core;

namespace MT5TradeManager.Services;

// Runs the bundled reader (packaged exe; the Python script in a dev checkout) and
// raises its snapshots and results for the UI. Restarts the reader when it stops.
public sealed class ReaderService : IDisposable
{
    private readonly System.Windows.Threading.Dispatcher ui;
    private readonly object sendLock = new();
    private Process? proc;
    private bool disposed;
    /// <summary>
    /// Marked volatile because Restart sets it on the caller's thread while RunLoop reads it on a
    /// pool thread.
    /// </summary>
    private volatile bool restartNow;

    public event Action<Snapshot>? SnapshotReceived;
    public event Action<string, OrderResult>? ResultReceived;  // (path, result)
    public event Action<string>? Problem;

    // Writes one command to the reader, or returns false when the reader is not
    // running.
    public bool Send(object command)
    {
        // The lock keeps lines from concurrent callers from mixing on stdin; any write failure,
        // such as a reader that has just exited, reports false.
        lock (sendLock)
        {
            try
            {
                var p = proc;
                if (p == null || p.HasExited) return false;
                proc.StandardInput.WriteLine(JsonSerializer.Serialize(command, Snapshot.Json));
                proc.StandardInput.Flush();
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public ReaderService(System.Windows.Threading.Dispatcher ui) => this.ui = ui;

    /// <summary>
    /// RunLoop runs on the thread pool and is not awaited, so failures reach the UI only through
    /// Problem.
    /// </summary>
    public void Start() => Task.Run(RunLoop);

    private async Task RunLoop()
    {
        while (!disposed)
        {
            try { await RunOnce(); }
            catch (Exception e)
            {
                // Events are raised through the dispatcher so that handlers run on the UI thread
                // and can touch WPF objects.
                ui.BeginInvoke(() => Problem?.Invoke("MT5 reader stopped: " + e.Message));
            }
            // A requested restart skips the wait; otherwise the reader is started again after a pause.
            if (!disposed && !restartNow) await Task.Delay(3000);
            // The flag is cleared after every run, so one Restart skips only one wait.
            restartNow = false;
        }
    }

    // Brings the reader back up because the watch list changed, without raising its failure
    // banner: the kill makes RunOnce return, and the loop checks this flag before it waits.
    public void Restart()
    {
        restartNow = true;
        try { var p = proc; if (p != null && !p.HasExited) p.Kill(true); } catch (Exception) { }
    }

    private async Task RunOnce()
    {
        var path = ReaderPath();
        var psi = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,  // stdout carries snapshot lines
            RedirectStandardInput = true,   // stdin carries this process's commands
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(path)!,
        };
        // When the app is limited to one terminal, that terminal is passed to the reader through
        // its environment.
        if (AppPaths.OnlyTerminal != null)
            psi.Environment["DORVEZA_ONLY_TERMINAL"] = AppPaths.OnlyTerminal;
        // A .py path runs the script with the dev Python; -u makes its output unbuffered, so each
        // snapshot arrives as soon as it is printed.
        if (path.EndsWith(".py", StringComparison.OrdinalIgnoreCase))
        {
            psi.FileName = DevPython();
            psi.ArgumentList.Add("-u");
            psi.ArgumentList.Add(path);
        }

        // The previous run's Process object is released before the new one replaces it.
        proc?.Dispose();
        proc = Process.Start(psi) ?? throw new InvalidOperationException("could not start");
        ChildProcessTracker.Add(proc);
        // stderr is read in the background and its text discarded, so the reader never stalls on a
        // full stderr pipe.
        _ = proc.StandardError.ReadToEndAsync();
        string? line;
        while ((line = await proc.StandardOutput.ReadLineAsync()) != null)
        {
            Snapshot? snap;
            // A line that is not valid JSON is skipped and does not end the run.
            try { snap = JsonSerializer.Deserialize<Snapshot>(line, Snapshot.Json); }
            catch (JsonException) { continue; }
            // A line that carries a Result is a command reply and goes to ResultReceived with its
            // terminal path; any other line is a snapshot.
            if (snap?.Result != null)
                ui.BeginInvoke(() => ResultReceived?.Invoke(snap.Path, snap.Result));
            else if (snap != null)
                ui.BeginInvoke(() => SnapshotReceived?.Invoke(snap));
        }
        // The end of stdout means the reader is ending; waiting for its exit means the next run
        // starts only after this process has gone.
        await proc.WaitForExitAsync();
    }

    // The reader exe is embedded in the app; extract it once to a user cache.
    private static string ReaderPath()
    {
        // A demo reader path, when set, takes precedence over the embedded exe.
        var demo = AppPaths.DemoReader;
        if (demo != null) return demo;
        using var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("MT5Reader.exe");
        if (src == null)
        {
            // Without the embedded resource, the app's base folder and each parent above it are
            // searched for the script.
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                var cand = Path.Combine(d.FullName, "reader", "mt5_reader.py");
                if (File.Exists(cand)) return cand;  // dev checkout
            }
            throw new FileNotFoundException("MT5 reader is missing from this build.");
        }
        using var ms = new MemoryStream();
        src.CopyTo(ms);
        // The file name carries the first 12 hex digits of the SHA-256 of the embedded bytes, so a
        // changed exe is extracted under a new name and an unchanged one reuses its copy.
        var hash = Convert.ToHexString(SHA256.HashData(ms.ToArray()))[..12];
        var dir = Path.Combine(AppPaths.Local, "reader");
        var path = Path.Combine(dir, $"MT5Reader-{hash}.exe");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(dir);
            // Older extracted copies are removed; a copy that is in use or locked is left where it
            // is.
            foreach (var stale in Directory.GetFiles(dir, "MT5Reader-*.exe"))
                try { File.Delete(stale); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Writing to .tmp and then moving it means the final name never holds a half-written
            // exe.
            File.WriteAllBytes(path + ".tmp", ms.ToArray());
            File.Move(path + ".tmp", path, true);
        }
        return path;
    }

    // Python of the dev checkout's virtual environment.
    private static string DevPython() => Path.Combine(
        @"C:\wamp64\mt5-trade-manager", ".venv", "Scripts", "python.exe");

    public void Dispose()
    {
        // disposed is set first so that RunLoop does not start another reader after the kill ends
        // the current one.
        disposed = true;
        try { var p = proc; if (p != null && !p.HasExited) p.Kill(true); } catch (Exception) { }
    }
}
