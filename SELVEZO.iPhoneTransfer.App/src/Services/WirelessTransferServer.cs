/*
 * Runs an embedded Kestrel HTTP/1 server that lets a phone on the same network send photos and
 * videos into a destination folder, one session at a time. StartAsync stops any previous session
 * and creates a Session with a fresh id, token, port and per-address URLs. It then builds a
 * WebApplication whose routes close over that Session, and only after it starts publishes it in
 * _session; StopAsync tears it down, and _lifecycle serializes both. Each upload route checks the
 * query token, resolves a file name and capture time, and hands the stream to ProcessUploadAsync,
 * which calls WirelessUploadProcessor and raises the progress, completed and failed events.
 * ToResult maps a single outcome to an HTTP result and ToBatchResult maps several; the two GET
 * pages are HTML templates with the session token substituted in.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SELVEZO.iPhoneTransfer.App.Services;

public sealed class WirelessTransferServer : IDisposable
{
    /// <summary>
    /// Does the actual receiving and saving; every upload from every session goes through this one
    /// instance.
    /// </summary>
    private readonly WirelessUploadProcessor _processor;
    /// <summary>
    /// Binary semaphore that serializes StartAsync and both StopAsync overloads, so a start never
    /// interleaves with a stop and at most one Session is live.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// When true, the host list is only the loopback address and Kestrel binds only to loopback;
    /// otherwise every candidate IPv4 address is used and Kestrel listens on any IP.
    /// </summary>
    private readonly bool _loopbackOnly;
    /// <summary>
    /// The live session, or null when stopped; StartAsync assigns it only after the app has
    /// started, and StopCoreAsync clears it first.
    /// </summary>
    private Session? _session;
    /// <summary>
    /// Incremented before each start attempt, so ids only grow, even when a start fails after the
    /// increment.
    /// </summary>
    private long _lastSessionId;

    public WirelessTransferServer(WirelessUploadProcessor processor)
        : this(processor, loopbackOnly: false)
    {
    }

    /// <summary>
    /// Internal overload that lets callers restrict the server to loopback; the public constructor
    /// always passes false.
    /// </summary>
    internal WirelessTransferServer(WirelessUploadProcessor processor, bool loopbackOnly)
    {
        _processor = processor;
        _loopbackOnly = loopbackOnly;
    }

    public event EventHandler<WirelessUploadProgressEventArgs>? UploadProgress;
    public event EventHandler<WirelessUploadCompletedEventArgs>? UploadCompleted;
    public event EventHandler<WirelessUploadFailedEventArgs>? UploadFailed;

    /// <summary>
    /// Reads _session without taking _lifecycle, so it reflects whichever assignment was last made
    /// by StartAsync or StopCoreAsync.
    /// </summary>
    public bool IsRunning => _session is not null;
    public string? SessionUrl => CandidateUrls.FirstOrDefault();
    public string? ShortcutUploadUrl => ShortcutUploadUrls.FirstOrDefault();
    public string? ShortcutNewOnlyUrl => ShortcutNewOnlyUrls.FirstOrDefault();
    public string? ShortcutGuideUrl => ShortcutGuideUrls.FirstOrDefault();
    /// <summary>
    /// Always built on the loopback address with the live session's port and token, independent of
    /// which network hosts the session was created with.
    /// </summary>
    public string? LocalPreviewUrl => _session is { } local
        ? WirelessNetworkHelper.BuildSessionUrl(IPAddress.Loopback, local.Port, local.Token)
        : null;
    public string? LocalShortcutGuideUrl => _session is { } local
        ? WirelessNetworkHelper.BuildShortcutGuideUrl(IPAddress.Loopback, local.Port, local.Token)
        : null;
    /// <summary>
    /// The four list properties come straight from the Session, whose lists are built in the same
    /// address order; the single-URL properties above return their first entries, or null when
    /// stopped.
    /// </summary>
    public IReadOnlyList<string> CandidateUrls => _session?.CandidateUrls ?? Array.Empty<string>();
    public IReadOnlyList<string> ShortcutUploadUrls => _session?.ShortcutUploadUrls ?? Array.Empty<string>();
    public IReadOnlyList<string> ShortcutNewOnlyUrls => _session?.ShortcutNewOnlyUrls ?? Array.Empty<string>();
    public IReadOnlyList<string> ShortcutGuideUrls => _session?.ShortcutGuideUrls ?? Array.Empty<string>();

    /// <summary>
    /// Returns the new session id, which callers can later pass to StopAsync(long) to stop only
    /// this session.
    /// </summary>
    public async Task<long> StartAsync(
        WirelessSessionOptions options,
        CancellationToken ct = default)
    {
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Runs inside the lock, so starting while a session is live stops the old one before a
            // new port and token are chosen.
            await StopCoreAsync().ConfigureAwait(false);

            var hosts = _loopbackOnly
                ? new[] { IPAddress.Loopback }
                : WirelessNetworkHelper.GetCandidateIpv4Addresses();

            // Thrown after the previous session was already stopped, so a failed start leaves the
            // server not running.
            if (hosts.Count == 0)
                throw new InvalidOperationException(
                    "Không tìm thấy địa chỉ mạng LAN/Wi-Fi của máy tính. Hãy kết nối PC vào cùng router với iPhone.");

            // Each start gets a new token and port; the id comes from ++_lastSessionId, so the
            // first session is 1 and a second start returns 2.
            var session = new Session(
                id: ++_lastSessionId,
                options: options,
                token: WirelessTransferSecurity.CreateToken(),
                port: WirelessNetworkHelper.FindAvailablePort(),
                addresses: hosts);

            // The routes built here capture this session object, so they keep checking its token
            // and Stopping state even while _session changes.
            var app = BuildApp(session);
            try
            {
                // If Kestrel fails to start, for example because the chosen port was taken in the
                // meantime, the app is disposed and the exception rethrown, leaving _session null.
                await app.StartAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                await app.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            // App is set before publishing the session so StopCoreAsync always finds the app to
            // stop and dispose.
            session.App = app;
            _session = session;
            return session.Id;
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Stops whatever session is live; does nothing if none is running.
    /// </summary>
    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Stops only if the live session still has this id, so a caller holding an old id cannot stop
    /// a newer session started in between.
    /// </summary>
    public async Task StopAsync(long sessionId)
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_session?.Id == sessionId)
                await StopCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Callers must hold _lifecycle; tears the session down in three steps: graceful stop, cancel
    /// Stopping, dispose.
    /// </summary>
    private async Task StopCoreAsync()
    {
        var session = _session;
        // Cleared before any await, so IsRunning and the URL properties report stopped as soon as
        // teardown begins.
        _session = null;
        if (session is null)
            return;

        var app = session.App;
        if (app is not null)
        {
            // StopAsync may wait for active connections to finish.
            // Give it a short chance, then force cancellation.
            try
            {
                // Graceful stop is capped at two seconds; a timeout or error is swallowed and
                // teardown continues with cancellation.
                using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await app.StopAsync(stopCts.Token).ConfigureAwait(false);
            }
            catch
            {
                // Force cancellation below.
            }
        }

        // Cancelling Stopping aborts uploads still running: it is the commit token passed to the
        // processor and the receive token for multipart parts, and new requests then get 503.
        try
        { session.Stopping.Cancel(); }
        catch
        {
            // Already cancelled/disposed.
        }

        // Disposal runs after cancellation so in-flight handlers have already been signalled
        // before the host is released.
        if (app is not null)
        {
            try { await app.DisposeAsync().ConfigureAwait(false); }
            catch
            {
                // Best effort only.
            }
        }
    }

    /// <summary>
    /// Builds a self-contained host: no command-line args, logging providers removed, large-body
    /// limits raised and five routes bound to this session.
    /// </summary>
    private WebApplication BuildApp(Session session)
    {
        var appOptions = new WebApplicationOptions
        {
            Args = Array.Empty<string>(),
            ApplicationName = typeof(WirelessTransferServer).Assembly.FullName
        };

        var builder = WebApplication.CreateBuilder(appOptions);
        // Clearing providers keeps per-request ASP.NET Core logging out of the application's
        // output.
        builder.Logging.ClearProviders();

        // Raises the multipart body and form value limits to their type maximums so large videos
        // in form parts are not rejected; part headers are capped at 64 KB.
        builder.Services.Configure<FormOptions>(form =>
        {
            form.MultipartBodyLengthLimit = long.MaxValue;
            form.ValueLengthLimit = int.MaxValue;
            form.MultipartHeadersLengthLimit = 64 * 1024;
        });

        // Only HTTP/1 is offered on the session port, either on loopback alone or on all
        // interfaces depending on _loopbackOnly.
        builder.WebHost.ConfigureKestrel(server =>
        {
            if (_loopbackOnly)
            {
                server.Listen(IPAddress.Loopback, session.Port,
                    listen => listen.Protocols = HttpProtocols.Http1);
            }
            else
            {
                server.ListenAnyIP(session.Port,
                    listen => listen.Protocols = HttpProtocols.Http1);
            }
            // Null removes Kestrel's per-request body size limit, which raw uploads to /api/upload
            // would otherwise hit for large files; header reads still time out after 30 seconds.
            server.Limits.MaxRequestBodySize = null;
            server.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(30);
        });

        var app = builder.Build();

        // The upload page and the guide page both require the token in the query string and return
        // 401 without it.
        app.MapGet("/", (HttpContext context) =>
        {
            if (!HasValidToken(context, session))
                return Results.Unauthorized();
            return Results.Text(BuildMobilePage(session.Token),
                "text/html; charset=utf-8");
        });

        app.MapGet("/shortcuts", (HttpContext context) =>
        {
            if (!HasValidToken(context, session))
                return Results.Unauthorized();
            return Results.Text(BuildShortcutsGuidePage(session.Token),
                "text/html; charset=utf-8");
        });

        // The health check takes no token and only reports that the host is answering.
        app.MapGet("/health", () => Results.Ok(new { ok = true }));

        app.MapPost("/api/upload", async Task<IResult> (HttpContext context) =>
            await HandleUploadAsync(context, session));

        app.MapPost("/api/shortcut-upload", async Task<IResult> (HttpContext context) =>
            await HandleShortcutUploadAsync(context, session));

        return app;
    }

    /// <summary>
    /// Handles raw-body uploads from the upload page: the request body is the file and the metadata
    /// comes only from headers and query.
    /// </summary>
    private async Task<IResult> HandleUploadAsync(HttpContext context, Session session)
    {
        if (!HasValidToken(context, session))
            return Results.Unauthorized();
        if (session.Stopping.IsCancellationRequested)
            return NotReady();

        // formFileName is null because there is no form here; the header name, the query "name"
        // and the content type are left to ResolveFileName to combine.
        var fileName = ShortcutUploadRequest.ResolveFileName(
            formFileName: null,
            headerFileName: context.Request.Headers["X-File-Name"].ToString(),
            queryFileName: context.Request.Query["name"].ToString(),
            contentType: context.Request.ContentType);
        var modified = ShortcutUploadRequest.ParseModified(
            context.Request.Headers["X-File-Modified"].ToString());

        // Uses RequestAborted as the receive token, so a dropped connection cancels the transfer
        // and ends up as a 499 outcome; skipExisting is always false on this route.
        var outcome = await ProcessUploadAsync(session, context.Request.Body,
            context.Request.ContentLength, fileName, modified,
            skipExisting: false, context.RequestAborted);

        return ToResult(outcome);
    }

    /// <summary>
    /// Accepts either a raw body or a multipart form with one or more files; "skip" in the query
    /// decides whether existing destination files are skipped.
    /// </summary>
    private async Task<IResult> HandleShortcutUploadAsync(HttpContext context, Session session)
    {
        if (!HasValidToken(context, session))
            return Results.Unauthorized();
        if (session.Stopping.IsCancellationRequested)
            return NotReady();

        var skip = context.Request.Query["skip"].ToString();
        // Matching is exact and case-sensitive: skip=1, skip=true or skip=yes turn skipping on;
        // skip=TRUE, skip=0 or a missing value leave it off.
        var skipExisting = skip == "1" || skip == "true" || skip == "yes";

        var headerName = context.Request.Headers["X-File-Name"].ToString();
        var queryName = context.Request.Query["name"].ToString();
        var headerModified = context.Request.Headers["X-File-Modified"].ToString();
        var queryModified = context.Request.Query["modified"].ToString();

        // For raw bodies the capture time prefers the X-File-Modified header and falls back to the
        // "modified" query value when the header is blank.
        if (!context.Request.HasFormContentType)
        {
            // Raw payload. Metadata comes from Header/Query only.
            var fileName = ShortcutUploadRequest.ResolveFileName(
                formFileName: null,
                headerFileName: headerName,
                queryFileName: queryName,
                contentType: context.Request.ContentType);
            var modified = ShortcutUploadRequest.ParseModified(
                FirstNonEmpty(headerModified, queryModified));

            var rawOutcome = await ProcessUploadAsync(session, context.Request.Body,
                context.Request.ContentLength, fileName, modified,
                skipExisting, context.RequestAborted);
            return ToResult(rawOutcome);
        }

        // multipart/form-data: accept 1..N file parts. Placing many
        // "Get Contents of URL" actions in Shortcuts remains supported, but a
        // single Repeat action can now upload every chosen media item.
        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        // Parts named "file" are preferred; only if there are none are all file parts in the form
        // used, whatever their names.
        var parts = form.Files.GetFiles("file");
        if (parts.Count == 0)
            parts = form.Files;

        // A form with no file parts at all gets a 400 with ok=false and an error message.
        if (parts.Count == 0)
            return Results.BadRequest(new
            {
                ok = false,
                error = "Phím tắt phải gửi một trường Form tên 'file'.",
            });

        var formModified = form["modified"];
        var outcomes = new List<UploadOutcome>(parts.Count);
        for (var i = 0; i < parts.Count; i++)
        {
            var filePart = parts[i];
            // With one part, the time is the first non-blank of form "modified", header, query.
            // With several, form "modified" is used only if it has one value per part: 3 files and
            // 3 values pair by index, while 3 files and 1 value give every part null.
            var partModified = parts.Count == 1
                ? FirstNonEmpty(formModified.ToString(), headerModified, queryModified)
                : formModified.Count == parts.Count ? formModified[i] : null;
            var fileName = ShortcutUploadRequest.ResolveFileName(
                filePart.FileName,
                headerName,
                queryName,
                filePart.ContentType);
            var modified = ShortcutUploadRequest.ParseModified(partModified);

            // Parts are processed one after another and each stream is disposed after its upload;
            // they run under Stopping rather than RequestAborted, because ReadFormAsync has
            // already read the body.
            await using var stream = filePart.OpenReadStream();
            outcomes.Add(await ProcessUploadAsync(session, stream, filePart.Length,
                fileName, modified, skipExisting, session.Stopping.Token));
        }

        // A single part keeps the plain single-file response shape; two or more return the batch
        // summary.
        return outcomes.Count == 1
            ? ToResult(outcomes[0])
            : ToBatchResult(outcomes);
    }

    /// <summary>
    /// Common path for all upload routes; it never throws for upload errors, turning each into an
    /// UploadOutcome with a status code and raising UploadCompleted or UploadFailed.
    /// </summary>
    private async Task<UploadOutcome> ProcessUploadAsync(
        Session session,
        Stream stream,
        long? contentLength,
        string fileName,
        DateTimeOffset? captureTime,
        bool skipExisting,
        CancellationToken receiveToken)
    {
        // Rechecked here because multipart parts are processed in sequence and the session may be
        // stopped between them; the outcome is a 503.
        if (session.Stopping.IsCancellationRequested)
        {
            return new UploadOutcome(fileName, null, StatusCodes.Status503ServiceUnavailable,
                "Wireless session is not ready.");
        }

        // The media check runs on the resolved file name before any bytes are read; a rejected
        // name gives a 400 outcome and raises no event.
        if (!WirelessTransferSecurity.IsAllowedMediaFile(fileName))
        {
            return new UploadOutcome(fileName, null, StatusCodes.Status400BadRequest,
                "Chỉ hỗ trợ ảnh và video.");
        }

        try
        {
            // Progress values are clamped to 0..1 before UploadProgress is raised, so 1.2 is
            // reported as 1; Progress<T> posts callbacks rather than calling inline, so handlers
            // can run after ProcessAsync has moved on.
            var progress = new Progress<double>(p =>
                UploadProgress?.Invoke(this, new WirelessUploadProgressEventArgs(fileName, Math.Clamp(p, 0, 1))));
            // receiveToken cancels reading the incoming data, while commitToken is always the
            // session's Stopping token, so stopping the server cancels any upload still in the
            // processor.
            var result = await _processor.ProcessAsync(
                stream,
                contentLength,
                fileName,
                captureTime,
                session.Options.DestinationDirectory,
                settings: session.Options.Settings,
                progress: progress,
                ct: receiveToken,
                skipExisting: skipExisting,
                commitToken: session.Stopping.Token);

            UploadCompleted?.Invoke(this, new WirelessUploadCompletedEventArgs(fileName, result));
            return new UploadOutcome(fileName, result, StatusCodes.Status200OK, null);
        }
        catch (OperationCanceledException) when (receiveToken.IsCancellationRequested || session.Stopping.IsCancellationRequested)
        {
            // Only cancellations caused by the request or session tokens land here and map to the
            // non-standard status 499; any other OperationCanceledException falls to the generic
            // handler and becomes 500.
            UploadFailed?.Invoke(this, new WirelessUploadFailedEventArgs(fileName, "Đã hủy hoặc mất kết nối."));
            return new UploadOutcome(fileName, null, 499, "Đã hủy hoặc mất kết nối.");
        }
        catch (Exception ex)
        {
            // Any other failure reports the exception message both to UploadFailed and in the 500
            // response body.
            UploadFailed?.Invoke(this, new WirelessUploadFailedEventArgs(fileName, ex.Message));
            return new UploadOutcome(fileName, null, StatusCodes.Status500InternalServerError, ex.Message);
        }
    }

    /// <summary>
    /// A result means success and returns a 200 JSON body; otherwise 400 gets a JSON error, 499
    /// gets a bare status, and other codes such as 503 or 500 become problem details.
    /// </summary>
    private static IResult ToResult(UploadOutcome outcome)
    {
        if (outcome.Result is not null)
            return Results.Json(Describe(outcome));

        return outcome.StatusCode switch
        {
            StatusCodes.Status400BadRequest =>
                Results.BadRequest(new { ok = false, error = outcome.Error }),
            499 => Results.StatusCode(499),
            _ => Results.Problem(outcome.Error, statusCode: outcome.StatusCode)
        };
    }

    /// <summary>
    /// Response status for a batch: 200 if every part succeeded, 400 if every failed part failed
    /// with 400, otherwise 500, with per-file details always in the body.
    /// </summary>
    private static IResult ToBatchResult(IReadOnlyList<UploadOutcome> outcomes)
    {
        var success = outcomes.Count(o => o.Result is not null);
        var allSucceeded = success == outcomes.Count;
        // Example with three parts: two saved and one rejected as non-media gives 400; two saved
        // and one cancelled with 499 gives 500.
        var failureStatus = allSucceeded
            ? StatusCodes.Status200OK
            : outcomes.All(o => o.Result is not null || o.StatusCode == StatusCodes.Status400BadRequest)
                ? StatusCodes.Status400BadRequest
                : StatusCodes.Status500InternalServerError;

        return Results.Json(new
        {
            ok = allSucceeded,
            total = outcomes.Count,
            succeeded = success,
            failed = outcomes.Count - success,
            files = outcomes.Select(Describe).ToArray(),
        }, statusCode: failureStatus);
    }

    /// <summary>
    /// Failed entries carry the name and error; successful ones add the saved file name without its
    /// folder, plus the processor's converted and skipped flags.
    /// </summary>
    private static object Describe(UploadOutcome outcome)
    {
        var result = outcome.Result;
        return result is null
            ? new { ok = false, outcome.FileName, outcome.Error }
            : new
            {
                ok = true,
                outcome.FileName,
                savedName = Path.GetFileName(result.OutputPath),
                converted = result.Converted,
                skipped = result.Skipped,
            };
    }

    /// <summary>
    /// Used by the raw and multipart routes before any reading when the session's Stopping token is
    /// already cancelled.
    /// </summary>
    private static IResult NotReady() =>
        Results.Problem("Wireless session is not ready.",
            statusCode: StatusCodes.Status503ServiceUnavailable);

    /// <summary>
    /// Treats null, empty and whitespace-only values as missing; returns null if all are, which
    /// leaves the capture time to ParseModified.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// The token is read only from the "token" query parameter and compared with the session token
    /// by the security helper.
    /// </summary>
    private static bool HasValidToken(HttpContext context, Session session) =>
        WirelessTransferSecurity.IsValidToken(session.Token, context.Request.Query["token"].ToString());


    /// <summary>
    /// Page served at "/": the script sends the selected files one at a time to /api/upload as raw
    /// bodies, with the URL-encoded name in X-File-Name and lastModified in milliseconds in
    /// X-File-Modified.
    /// </summary>
    private static string BuildMobilePage(string token)
    {
        const string template = """
<!doctype html>
<html lang="vi">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1,viewport-fit=cover">
<meta name="color-scheme" content="light">
<title>SELVEZO Transfer for iPhone</title>
<style>
*{box-sizing:border-box}body{margin:0;background:#f7f8fb;color:#172033;font-family:-apple-system,BlinkMacSystemFont,"Segoe UI",Arial,sans-serif}main{max-width:680px;margin:auto;padding:calc(18px + env(safe-area-inset-top)) 18px calc(28px + env(safe-area-inset-bottom))}.card{background:#fff;border:1px solid #e6e9ef;border-radius:22px;padding:22px;box-shadow:0 10px 35px rgba(28,44,73,.07)}h1{font-size:27px;margin:0 0 6px}.sub{color:#64748b;margin:0 0 20px;line-height:1.45}.pick{display:block;text-align:center;padding:18px;border-radius:16px;background:#dff2e7;color:#173c2b;font-size:19px;font-weight:700}input{position:absolute;opacity:0;width:1px;height:1px}.info{margin-top:16px;padding:14px;border-radius:14px;background:#eef5ff;color:#334155;line-height:1.45}.file{margin-top:12px;padding:12px;border-radius:14px;background:#fafafa;border:1px solid #eceff4}.name{font-weight:650;overflow-wrap:anywhere}.bar{height:9px;background:#e6e9ef;border-radius:99px;overflow:hidden;margin-top:8px}.fill{height:100%;width:0;background:#75a9df;transition:width .12s}.status{font-size:14px;color:#64748b;margin-top:6px}.ok{color:#217a4a}.err{color:#b42318}.footer{font-size:13px;color:#64748b;text-align:center;margin-top:16px}.count{font-size:15px;margin:14px 0 0;color:#475569}.bulk{display:block;text-align:center;margin-top:18px;padding:15px;border-radius:16px;background:#f1e8ff;color:#44336b;text-decoration:none;font-size:17px;font-weight:700}
</style>
</head>
<body><main><div class="card">
<h1>SELVEZO Transfer for iPhone</h1>
<p class="sub">Gửi ảnh và video trực tiếp từ iPhone sang máy tính Windows qua mạng nội bộ.</p>
<label class="pick" for="picker">＋ Chọn ảnh hoặc video</label>
<input id="picker" type="file" accept="image/*,video/*,.heic,.heif,.dng,.mov,.mp4,.m4v" multiple>
<div class="count" id="summary">Chưa chọn file.</div>
<div id="list"></div>
<div class="info"><b>Muốn gửi cả album?</b><br>Trên PC mở tab <b>Album / Chọn tất cả</b> trong cửa sổ Wireless. Sau khi kết nối SELVEZO Wireless Inbox trong app Files, bạn có thể vào Photos → Album → Chọn → Chọn tất cả → Lưu vào Tệp.</div>
<a class="bulk" href="/shortcuts?token=__TOKEN__">⚙ Shortcuts nâng cao (không bắt buộc)</a>
<div class="info">Giữ trang này mở trong khi truyền file. iPhone và máy tính cần ở cùng Wi-Fi/router. Dữ liệu chỉ đi trong mạng nội bộ (không mã hóa), không tải lên Internet.</div>
</div><div class="footer">© 2026 · Tác giả phần mềm: Nguyễn Văn An<br>iPhone là nhãn hiệu của Apple Inc. SELVEZO Transfer for iPhone là phần mềm độc lập, không liên kết với Apple.</div></main>
<script>
const token='__TOKEN__';
const picker=document.getElementById('picker');
const list=document.getElementById('list');
const summary=document.getElementById('summary');
const esc=s=>String(s).replace(/[&<>"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]));
function send(file,row){return new Promise(resolve=>{
 const fill=row.querySelector('.fill'),status=row.querySelector('.status');
 const xhr=new XMLHttpRequest(); xhr.open('POST','/api/upload?token='+encodeURIComponent(token));
 xhr.setRequestHeader('X-File-Name',encodeURIComponent(file.name));
 xhr.setRequestHeader('X-File-Modified',String(file.lastModified||Date.now()));
 xhr.setRequestHeader('Content-Type','application/octet-stream');
 xhr.upload.onprogress=e=>{if(e.lengthComputable){fill.style.width=Math.round(e.loaded/e.total*100)+'%';status.textContent='Đang gửi '+Math.round(e.loaded/e.total*100)+'%';}};
 xhr.onload=()=>{if(xhr.status>=200&&xhr.status<300){fill.style.width='100%';status.textContent='Đã gửi xong';status.className='status ok';resolve(true);}else{status.textContent='Lỗi: '+(xhr.responseText||xhr.status);status.className='status err';resolve(false);}};
 xhr.onerror=()=>{status.textContent='Không kết nối được với PC. Hãy kiểm tra Windows Firewall.';status.className='status err';resolve(false);};
 xhr.send(file);
});}
picker.addEventListener('change',async()=>{
 const files=[...picker.files]; if(!files.length)return; list.innerHTML=''; summary.textContent='Đã chọn '+files.length+' file. Đang gửi lần lượt…';
 let ok=0; for(const file of files){const row=document.createElement('div');row.className='file';row.innerHTML='<div class="name">'+esc(file.name)+'</div><div class="bar"><div class="fill"></div></div><div class="status">Đang chờ…</div>';list.appendChild(row);if(await send(file,row))ok++;}
 summary.textContent='Hoàn tất '+ok+'/'+files.length+' file.'; picker.value='';
});
</script></body></html>
""";
        // Ordinal replacement of every "__TOKEN__" placeholder; the token is inserted as-is both
        // in the guide link and in the script's string literal.
        return template.Replace("__TOKEN__", token, StringComparison.Ordinal);
    }

    /// <summary>
    /// Page served at "/shortcuts": its script builds the two upload URLs from the page's own
    /// origin, with skip=0 and skip=1, and offers copy buttons.
    /// </summary>
    private static string BuildShortcutsGuidePage(string token)
    {
        const string template = """
<!doctype html>
<html lang="vi">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1,viewport-fit=cover">
<meta name="color-scheme" content="light">
<title>SELVEZO Shortcuts Bulk Transfer</title>
<style>
*{box-sizing:border-box}body{margin:0;background:#f7f8fb;color:#172033;font-family:-apple-system,BlinkMacSystemFont,"Segoe UI",Arial,sans-serif}main{max-width:760px;margin:auto;padding:calc(18px + env(safe-area-inset-top)) 16px calc(34px + env(safe-area-inset-bottom))}.card{background:#fff;border:1px solid #e5e9f0;border-radius:22px;padding:20px;margin-bottom:14px;box-shadow:0 9px 30px rgba(28,44,73,.06)}h1{font-size:26px;margin:0 0 7px}h2{font-size:20px;margin:0 0 10px}.sub,.muted{color:#64748b;line-height:1.5}.action{display:block;text-align:center;padding:15px;border-radius:15px;background:#f1e8ff;color:#44336b;text-decoration:none;font-size:18px;font-weight:750;margin:14px 0}.url{font-family:ui-monospace,SFMono-Regular,Menlo,monospace;font-size:12px;word-break:break-all;background:#eef5ff;border-radius:12px;padding:12px;margin:8px 0}.copy{width:100%;border:0;border-radius:12px;padding:12px;background:#ddebf9;font-size:16px}.recipe{padding-left:21px;line-height:1.55}.recipe li{margin:8px 0}.tag{display:inline-block;background:#ddf3e7;border-radius:99px;padding:4px 9px;font-size:13px;font-weight:700}.warn{background:#fff4e8;border-radius:12px;padding:12px;line-height:1.45}.footer{text-align:center;color:#64748b;font-size:13px;margin-top:16px}
</style>
</head>
<body><main>
<div class="card">
<h1>⚡ SELVEZO – Gửi hàng loạt</h1>
<p class="sub">Không cần cài thêm app. Dùng ứng dụng <b>Phím tắt / Shortcuts</b> có sẵn trên iPhone để lấy nhiều ảnh/video từ Photos rồi gửi thẳng sang PC qua Wi‑Fi nội bộ.</p>
<a class="action" href="shortcuts://create-shortcut">＋ Tạo Phím tắt SELVEZO mới</a>
</div>
<div class="card">
<h2>Địa chỉ nhận</h2>
<span class="tag">Gửi bình thường</span>
<div class="url" id="normal"></div><button class="copy" onclick="copyText('normal')">Copy địa chỉ này</button>
<br><br><span class="tag">Bỏ qua file đã có trên PC</span>
<div class="url" id="newonly"></div><button class="copy" onclick="copyText('newonly')">Copy địa chỉ bỏ qua trùng</button>
</div>
<div class="card">
<h2>Công thức 1 — Tất cả ảnh / tất cả video</h2>
<ol class="recipe">
<li>Mở <b>Phím tắt</b> → tạo phím tắt mới, đặt tên ví dụ <b>SELVEZO - Gửi tất cả ảnh</b>.</li>
<li>Thêm hành động <b>Tìm ảnh / Find Photos</b>. Để gửi ảnh: thêm bộ lọc <b>Loại phương tiện / Media Type = Image</b>. Để gửi video: chọn <b>Video</b>. Không đặt giới hạn số lượng.</li>
<li>Thêm <b>Lặp lại với từng mục / Repeat with Each</b> và dùng kết quả Find Photos làm đầu vào.</li>
<li>Bên trong Repeat, thêm <b>Lấy nội dung của URL / Get Contents of URL</b>.</li>
<li>Dán <b>Địa chỉ nhận</b> ở trên. Chọn <b>POST</b> → <b>Request Body: Form</b>.</li>
<li>Trong Form thêm trường tên <b>file</b>, giá trị là <b>Repeat Item / Mục lặp lại</b>.</li>
<li>Chạy phím tắt. Lần đầu iOS có thể hỏi quyền truy cập Photos và quyền kết nối mạng — hãy cho phép.</li>
</ol>
<p class="muted">Muốn “Tất cả ảnh + video”: để Find Photos ở <b>Album = All Photos</b> và không thêm bộ lọc Media Type.</p>
</div>
<div class="card">
<h2>Công thức 2 — Cả một album</h2>
<p class="muted">Có hai cách:</p>
<ol class="recipe">
<li><b>Tự động:</b> trong Find Photos thêm bộ lọc <b>Album is [tên album]</b>, rồi giữ nguyên Repeat + POST Form như trên.</li>
<li><b>Từ Photos:</b> tạo một shortcut nhận <b>Images + Media</b> từ Share Sheet; bên trong Repeat qua <b>Shortcut Input</b> và POST trường <b>file</b>. Sau đó vào Photos → Album → Chọn → Chọn tất cả → Chia sẻ → chạy shortcut SELVEZO.</li>
</ol>
</div>
<div class="card">
<h2>Bỏ qua ảnh/video đã có</h2>
<p class="muted">Dùng địa chỉ <b>Bỏ qua file đã có trên PC</b>. SELVEZO vẫn nhận danh sách từ Shortcut nhưng sẽ không tạo thêm bản sao nếu tên file đích đã tồn tại. Điều này đặc biệt hữu ích khi bạn chạy lại cùng một shortcut nhiều lần.</p>
<div class="warn">Giữ cửa sổ Wireless trên PC mở trong suốt quá trình. Nếu có hàng nghìn file, nên cắm sạc iPhone và để SELVEZO chạy ở foreground trên PC.</div>
</div>
<div class="footer">© 2026 · Tác giả phần mềm: Nguyễn Văn An<br>iPhone là nhãn hiệu của Apple Inc. SELVEZO Transfer for iPhone là phần mềm độc lập, không liên kết với Apple.</div>
<script>
const token='__TOKEN__';
const base=location.origin;
document.getElementById('normal').textContent=base+'/api/shortcut-upload?token='+encodeURIComponent(token)+'&skip=0';
document.getElementById('newonly').textContent=base+'/api/shortcut-upload?token='+encodeURIComponent(token)+'&skip=1';
async function copyText(id){const t=document.getElementById(id).textContent;try{await navigator.clipboard.writeText(t);}catch{const x=document.createElement('textarea');x.value=t;document.body.appendChild(x);x.select();document.execCommand('copy');x.remove();}}
</script>
</main></body></html>
""";
        // Same substitution as the upload page; the upload URLs themselves are assembled in the
        // browser, so they use whatever host and port the phone reached.
        return template.Replace("__TOKEN__", token, StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs StopAsync on the thread pool and waits at most five seconds; if the wait times out,
    /// Dispose returns while the stop keeps running in the background.
    /// </summary>
    public void Dispose()
    {
        try
        { Task.Run(() => StopAsync()).Wait(TimeSpan.FromSeconds(5)); }
        catch
        {
            // StopAsync may be cancelled while waiting.
        }
    }

    /// <summary>
    /// Per-file result of ProcessUploadAsync: Result is set only on success, and StatusCode
    /// together with Error describe any failure.
    /// </summary>
    private sealed record UploadOutcome(
        string FileName,
        WirelessUploadResult? Result,
        int StatusCode,
        string? Error);

    /// <summary>
    /// Immutable data for one started server, apart from App, which is set once after startup, and
    /// Stopping, which is cancelled during teardown.
    /// </summary>
    private sealed class Session
    {
        public Session(long id, WirelessSessionOptions options, string token, int port,
            IReadOnlyList<IPAddress> addresses)
        {
            Id = id;
            Options = options;
            Token = token;
            Port = port;
            // The four URL lists are built from the same address list in the same order, so index
            // i of each refers to the same host.
            CandidateUrls = addresses
                .Select(ip => WirelessNetworkHelper.BuildSessionUrl(ip, port, token))
                .ToArray();
            ShortcutUploadUrls = addresses
                .Select(ip => WirelessNetworkHelper.BuildShortcutUploadUrl(ip, port, token))
                .ToArray();
            ShortcutNewOnlyUrls = addresses
                .Select(ip => WirelessNetworkHelper.BuildShortcutUploadUrl(ip, port, token, skipExisting: true))
                .ToArray();
            ShortcutGuideUrls = addresses
                .Select(ip => WirelessNetworkHelper.BuildShortcutGuideUrl(ip, port, token))
                .ToArray();
        }

        public long Id { get; }
        public WirelessSessionOptions Options { get; }
        public string Token { get; }
        public int Port { get; }
        public WebApplication? App { get; set; }
        /// <summary>
        /// Created with the session and cancelled only by StopCoreAsync; handlers check it to
        /// refuse new work and pass it as the commit token.
        /// </summary>
        public CancellationTokenSource Stopping { get; } = new();
        public IReadOnlyList<string> CandidateUrls { get; }
        public IReadOnlyList<string> ShortcutUploadUrls { get; }
        public IReadOnlyList<string> ShortcutNewOnlyUrls { get; }
        public IReadOnlyList<string> ShortcutGuideUrls { get; }
    }
}
