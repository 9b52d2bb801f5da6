/*
 * Queues client error reports in memory, saves them to a JSON file in the app data folder, and
 * uploads them one at a time by POST to the API's client-errors endpoint. Initialize must run
 * first: it loads any saved reports and sets the endpoint, and reports made before it are dropped.
 * Every change to the queue happens under Sync and is then written back to disk. A single upload
 * loop, guarded by the _uploading flag, sends the oldest report first and removes it only after a
 * success response. A failure stops the loop and sets a one-shot retry five minutes later.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WorkSkin.Windows;

internal static class ClientErrorReporter
{
    private static readonly object Sync = new();
    private static readonly HttpClient Http = NetworkHttp.Create(TimeSpan.FromSeconds(15));
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Ordered oldest first and capped at 50 entries; read or changed only while holding Sync.
    /// </summary>
    private static List<ClientErrorPayload> _pending = new();
    private static Uri? _endpoint;
    private static Func<string> _targetApplication = () => "workbuddy";
    private static string _pendingPath = "";
    private static System.Threading.Timer? _retryTimer;
    private static bool _initialized;
    /// <summary>
    /// Set to 1 while an upload loop runs and 0 otherwise, always through Interlocked, so that at
    /// most one loop drains the queue.
    /// </summary>
    private static int _uploading;

    public static void Initialize(Func<string> targetApplication)
    {
        lock (Sync)
        {
            _targetApplication = targetApplication;
            // Only the first call sets the file path and endpoint and loads the saved queue; later
            // calls only replace the target-application callback.
            if (!_initialized)
            {
                _pendingPath = Path.Combine(AppPaths.DataRoot, "pending-client-errors.json");
                _endpoint = new Uri(NetworkHttp.ApiBaseUrl + "/client-errors", UriKind.Absolute);
                _pending = LoadPending(_pendingPath);
                _initialized = true;
            }
        }
        // Called outside the lock; Task.Run queues the upload and returns at once.
        FlushPending();
    }

    public static void Report(string source, string operation, string message, string details = "", int? exitCode = null, string stdout = "", string stderr = "", string? targetApplication = null)
    {
        try
        {
            lock (Sync)
            {
                // Reports made before Initialize are silently discarded.
                if (!_initialized) return;
                var licenseContext = TryLicenseContext();
                var deviceHeaders = TryDeviceHeaders();
                _pending.Add(new ClientErrorPayload(
                    EventId: Guid.NewGuid().ToString("D").ToLowerInvariant(),
                    OccurredAt: DateTimeOffset.UtcNow,
                    Source: Clean(source, 40),
                    Operation: Clean(operation, 160),
                    Message: Clean(message, 2000),
                    Details: Clean(details, 8000),
                    ExitCode: exitCode,
                    Stdout: Clean(stdout, 16000),
                    Stderr: Clean(stderr, 16000),
                    Mid: licenseContext.Mid,
                    DeviceId: licenseContext.DeviceId,
                    Platform: "windows",
                    OsVersion: Clean(System.Runtime.InteropServices.RuntimeInformation.OSDescription, 160),
                    Architecture: Clean(System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), 64),
                    DeviceModel: Clean(deviceHeaders.GetValueOrDefault("X-WorkSkin-Device-Model") ?? Environment.MachineName, 160),
                    AppVersion: Clean(typeof(App).Assembly.GetName().Version?.ToString(3) ?? "", 64),
                    TargetApplication: Clean(targetApplication ?? SafeTargetApplication(), 64)));
                // Drops the oldest entries first: with 53 queued, RemoveRange(0, 3) keeps the
                // newest 50.
                if (_pending.Count > 50) _pending.RemoveRange(0, _pending.Count - 50);
                PersistLocked();
            }
            // The empty catch below means a failure while reporting is never raised to the caller.
            FlushPending();
        }
        catch
        {
        }
    }

    public static void ReportException(string operation, Exception? error)
    {
        // When error is null, the operation name is used as the message and the details are empty.
        Report("windows-client", operation, error?.Message ?? operation, error?.ToString() ?? "");
    }

    public static void FlushPending()
    {
        _ = Task.Run(UploadPendingAsync);
    }

    private static async Task UploadPendingAsync()
    {
        // A second flush that starts while a loop is running returns at once; the running loop
        // reads the queue head on each pass, so it also picks up newly added reports.
        if (Interlocked.CompareExchange(ref _uploading, 1, 0) != 0) return;
        // Records that the flag was already cleared inside the lock. Without it, the finally block
        // could reset a flag that a newer loop had just set, and two loops could then run
        // together.
        var released = false;
        try
        {
            while (true)
            {
                ClientErrorPayload? payload;
                Uri? endpoint;
                lock (Sync)
                {
                    payload = _pending.FirstOrDefault();
                    endpoint = _endpoint;
                    // The flag is cleared before the lock is released, so a report queued right
                    // after this empty read finds it clear and starts a flush of its own.
                    if (payload is null || endpoint is null) { released = true; Interlocked.Exchange(ref _uploading, 0); return; }
                }
                try
                {
                    // Sent without holding the lock. The report stays in the queue until the send
                    // succeeds, so it is not lost if the process exits during the send.
                    using var response = await Http.PostAsJsonAsync(endpoint, payload, JsonOptions);
                    if (!response.IsSuccessStatusCode)
                    {
                        // The failed report is left at the head of the queue, so it is retried
                        // first.
                        ScheduleRetry();
                        return;
                    }
                }
                catch
                {
                    ScheduleRetry();
                    return;
                }
                lock (Sync)
                {
                    // Removed by EventId rather than by position, because the 50-entry cap may
                    // have shifted the list during the send.
                    _pending.RemoveAll(item => item.EventId == payload.EventId);
                    PersistLocked();
                }
            }
        }
        finally
        {
            if (!released) Interlocked.Exchange(ref _uploading, 0);
        }
    }

    private static void ScheduleRetry()
    {
        lock (Sync)
        {
            // Replacing the timer keeps at most one retry pending.
            _retryTimer?.Dispose();
            _retryTimer = new System.Threading.Timer(_ => FlushPending(), null, TimeSpan.FromMinutes(5), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Any failure gives empty strings, so the report is still queued without license data.
    /// </summary>
    private static (string Mid, string DeviceId) TryLicenseContext()
    {
        try
        {
            var license = LicenseManager.Load();
            var raw = $"{license.DeviceId};{license.DeviceId}";
            var mid = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
            return (Clean(mid, 128), Clean(license.DeviceId, 128));
        }
        catch
        {
            return ("", "");
        }
    }

    private static IReadOnlyDictionary<string, string> TryDeviceHeaders()
    {
        try
        {
            return LicenseManager.MaterialTrackingHeaders();
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    private static string SafeTargetApplication()
    {
        try { return _targetApplication(); }
        catch { return "workbuddy"; }
    }

    /// <summary>
    /// A missing or unreadable file gives an empty queue; otherwise only the newest 50 entries are
    /// kept.
    /// </summary>
    private static List<ClientErrorPayload> LoadPending(string path)
    {
        try
        {
            if (!File.Exists(path)) return new List<ClientErrorPayload>();
            var values = JsonSerializer.Deserialize<List<ClientErrorPayload>>(File.ReadAllText(path), JsonOptions) ?? new List<ClientErrorPayload>();
            return values.TakeLast(50).ToList();
        }
        catch
        {
            return new List<ClientErrorPayload>();
        }
    }

    /// <summary>
    /// The caller must hold Sync. The JSON is written to a temp file and then moved over the
    /// target, so the file is replaced as a whole. Errors are ignored, and the in-memory queue
    /// stays as it is.
    /// </summary>
    private static void PersistLocked()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_pendingPath)!);
            var tempPath = _pendingPath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(_pending, JsonOptions));
            File.Move(tempPath, _pendingPath, overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces the user-profile path with "~" (ignoring case) before truncating, so a path cut off
    /// at the limit does not leave part of the profile path in the text. For example, a
    /// 55-character source is cut to its first 40 characters.
    /// </summary>
    private static string Clean(string value, int limit)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var cleaned = string.IsNullOrEmpty(home) ? value : value.Replace(home, "~", StringComparison.OrdinalIgnoreCase);
        return cleaned.Length > limit ? cleaned[..limit] : cleaned;
    }

    /// <summary>
    /// Serialized with camelCase names, both in the saved file and in the upload body.
    /// </summary>
    private sealed record ClientErrorPayload(
        string EventId,
        DateTimeOffset OccurredAt,
        string Source,
        string Operation,
        string Message,
        string Details,
        int? ExitCode,
        string Stdout,
        string Stderr,
        string Mid,
        string DeviceId,
        string Platform,
        string OsVersion,
        string Architecture,
        string DeviceModel,
        string AppVersion,
        string TargetApplication);
}
