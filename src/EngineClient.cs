/*
 * Runs bundled engine scripts under Node as child processes. RunAsync allows one engine call at a
 * time through a semaphore, waits at most 120 seconds, and parses the last JSON line of standard
 * output. StartWatcher and StopWatcher manage one long-lived injector process. Every started
 * process sits in a set guarded by _processLock, so Dispose can kill whatever is still running.
 * After Dispose, new starts throw, pending waits are cancelled, and leftover processes running the
 * bundled Node executable are killed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WorkSkin.Windows;

internal sealed class EngineClient : IDisposable
{
    /// <summary>
    /// Serializes RunAsync calls. Waiting on it observes _shutdown, so callers still queued when
    /// Dispose runs get OperationCanceledException instead of starting a process.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    private readonly string _mediaBaseUrl;
    private readonly object _processLock = new();
    /// <summary>
    /// Holds started processes until they are stopped or finish. It is only read or changed under
    /// _processLock, so Dispose can take a consistent snapshot while other threads start or stop
    /// processes.
    /// </summary>
    private readonly HashSet<Process> _processes = [];
    /// <summary>
    /// Dispose cancels this token; each run links its timeout to it, so shutdown ends any wait
    /// still in progress.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    private Process? _watcher;
    /// <summary>
    /// Each child receives this both as an argument and as an environment variable when it is
    /// started, so a change only affects processes started afterwards.
    /// </summary>
    public string TargetApplication { get; set; } = "workbuddy";
    private bool _disposed;

    public EngineClient(string mediaBaseUrl)
    {
        _mediaBaseUrl = mediaBaseUrl;
    }

    public async Task<JsonDocument> RunAsync(params string[] arguments)
    {
        await _operationLock.WaitAsync(_shutdown.Token);
        try
        {
            var result = await RunProcessAsync(AppPaths.EnginePath, arguments, 120_000);
            if (result.ExitCode != 0) throw new InvalidOperationException(CleanError(result.StandardError, result.StandardOutput));
            // Earlier output lines are skipped, and only the last trimmed line starting with { or
            // [ is kept. For example, "loading\n{\"ok\":true}\n" yields {"ok":true}.
            var lastLine = result.StandardOutput
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .LastOrDefault(line => line.StartsWith('{') || line.StartsWith('['));
            if (lastLine is null) throw new InvalidOperationException("主题引擎未返回有效结果：" + CleanError(result.StandardOutput, result.StandardError));
            // The caller owns the returned JsonDocument and must dispose it; a line that merely
            // starts with a brace but is not valid JSON makes Parse throw.
            return JsonDocument.Parse(lastLine);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public void StartWatcher(int port)
    {
        // Stopping any previous watcher first keeps at most one watcher alive through this
        // instance.
        StopWatcher();
        // Output is not redirected because nothing reads it; an unread redirected pipe could fill
        // up and stall the process.
        var startInfo = CreateStartInfo(AppPaths.InjectorPath, [
            "--port", port.ToString(),
            "--theme", AppPaths.ThemePath,
            "--media-base-url", _mediaBaseUrl,
            "--application", TargetApplication,
            "--parent-pid", Environment.ProcessId.ToString()
        ], redirectOutput: false);
        lock (_processLock)
        {
            // The disposed check and the registration share the lock that Dispose uses, so a
            // watcher started concurrently with Dispose either throws or is already in the set
            // Dispose kills.
            ObjectDisposedException.ThrowIf(_disposed, this);
            _watcher = new Process { StartInfo = startInfo };
            _watcher.Start();
            _processes.Add(_watcher);
        }
    }

    public void StopWatcher()
    {
        Process? process;
        lock (_processLock)
        {
            // The watcher is detached under the lock, and the slow kill and wait run outside it so
            // other threads are not blocked for up to five seconds.
            process = _watcher;
            _watcher = null;
        }
        try
        {
            if (process is not null && !process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit(5000);
            }
        }
        catch (Exception error) { Log.Error("停止主题守护引擎失败", error); }
        // The process is untracked and disposed even if the kill failed, so Dispose will no longer
        // see it.
        if (process is not null) lock (_processLock) _processes.Remove(process);
        process?.Dispose();
    }

    private async Task<ProcessResult> RunProcessAsync(string script, IEnumerable<string> args, int timeoutMs)
    {
        var process = new Process { StartInfo = CreateStartInfo(script, args) };
        try
        {
            lock (_processLock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                process.Start();
                _processes.Add(process);
            }
            try
            {
                // Both pipes are drained before waiting; waiting first could deadlock if the child
                // filled a pipe buffer and blocked.
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
                // One token covers both the timeout and shutdown. After it fires, _shutdown tells
                // them apart: shutdown rethrows OperationCanceledException, otherwise a
                // TimeoutException is thrown.
                timeout.CancelAfter(timeoutMs);
                try { await process.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException)
                {
                    try
                    {
                        process.Kill(true);
                        process.WaitForExit(1500);
                    }
                    catch { }
                    _shutdown.Token.ThrowIfCancellationRequested();
                    throw new TimeoutException("主题引擎操作超时");
                }
                var exitCode = process.ExitCode;
                var output = await stdout;
                var error = await stderr;
                return new ProcessResult(exitCode, output, error);
            }
            finally
            {
                // The process is untracked whether the run succeeded, failed or timed out.
                lock (_processLock) _processes.Remove(process);
            }
        }
        finally { process.Dispose(); }
    }

    /// <summary>
    /// Every child runs the Node executable with the script as its first argument, working in
    /// InstallRoot\engine. ArgumentList passes each value as its own argument, so paths with spaces
    /// stay whole.
    /// </summary>
    private ProcessStartInfo CreateStartInfo(string script, IEnumerable<string> args, bool redirectOutput = true)
    {
        var startInfo = new ProcessStartInfo(AppPaths.NodePath) {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = redirectOutput,
            RedirectStandardError = redirectOutput,
            WorkingDirectory = Path.Combine(AppPaths.InstallRoot, "engine")
        };
        if (redirectOutput)
        {
            startInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
            startInfo.StandardErrorEncoding = System.Text.Encoding.UTF8;
        }
        startInfo.ArgumentList.Add(script);
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        startInfo.Environment["WORKBUDDY_THEME_PATH"] = AppPaths.ThemePath;
        startInfo.Environment["WORKSKIN_MEDIA_BASE_URL"] = _mediaBaseUrl;
        startInfo.Environment["WORKSKIN_TARGET_APP"] = TargetApplication;
        return startInfo;
    }

    private static string CleanError(params string[] values)
    {
        // Joins the non-blank parts with spaces. For example, ("", "boom") gives "boom", and when
        // every part is blank the generic failure text is used.
        var message = string.Join(" ", values.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
        return message == "" ? "主题引擎执行失败" : message;
    }

    public void Dispose()
    {
        Process[] processes;
        lock (_processLock)
        {
            // Repeated Dispose calls return here. Setting the flag under the lock stops any new
            // process from joining the set after the snapshot.
            if (_disposed) return;
            _disposed = true;
            processes = _processes.ToArray();
        }
        // InvalidOperationException is ignored silently, while other kill failures are logged and
        // the loop continues.
        foreach (var process in processes)
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                    process.WaitForExit(1500);
                }
            }
            catch (InvalidOperationException) { }
            catch (Exception error) { Log.Error("退出时结束自有引擎失败", error); }
        // Cancelling wakes any RunProcessAsync or RunAsync still waiting, so callers fail promptly
        // instead of hanging.
        _shutdown.Cancel();
        foreach (var process in processes) process.Dispose();
        lock (_processLock)
        {
            _watcher = null;
            _processes.Clear();
        }
        // Also catches stray node processes outside the set, such as descendants, by comparing
        // each main module path case-insensitively with the full bundled Node path. Processes that
        // cannot be inspected throw here, and that failure is logged.
        foreach (var process in Process.GetProcessesByName("node"))
            using (process)
            {
                try
                {
                    if (!process.HasExited && string.Equals(process.MainModule?.FileName, Path.GetFullPath(AppPaths.NodePath), StringComparison.OrdinalIgnoreCase))
                    { process.Kill(true); process.WaitForExit(1500); }
                }
                catch (Exception error) { Log.Error("检查自有 Node 残留失败", error); }
            }
    }

    private sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError);
}
