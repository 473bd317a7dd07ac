/*
 * Hosts a loopback-only web server that serves the static search page and a JSON API for managing
 * folders, running indexing, searching and opening files. It first finds a content root holding
 * wwwroot/index.html. On Windows it then takes a named mutex, so a second launch only opens the
 * browser and exits. SearchStore and IndexCoordinator are singletons shared by every endpoint, and
 * folder changes are refused while the coordinator reports it is running. The store is initialized
 * after routes are mapped but before the server starts, and startup stops with a console message
 * if that fails.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Seeker;

// ピュアC#（Blazor不使用）でローカルファイル全文検索Webアプリ。
// ローカル通信のみ（20801番ポートをlocalhostで公開）。外部通信なし。
// 起動後、既定のブラウザで http://127.0.0.1:20801 を開きます。

var applicationDirectory = AppContext.BaseDirectory;
// Three levels above the output directory, so running from a build folder can still reach the
// project's wwwroot.
var sourceDirectory = Path.GetFullPath(Path.Combine(applicationDirectory, "..", "..", ".."));
// Candidates are tried in order and the first one containing wwwroot/index.html wins, so the
// application directory takes priority over the current directory.
var contentRoot = new[]
{
    applicationDirectory,
    Directory.GetCurrentDirectory(),
    sourceDirectory,
    Path.Combine(Directory.GetCurrentDirectory(), "src", "Seeker")
}.FirstOrDefault(dir => File.Exists(Path.Combine(dir, "wwwroot", "index.html")));
if (contentRoot is null)
{
    Console.Error.WriteLine("Seeker: wwwroot/index.html not found beside application.");
    Console.Error.WriteLine("Please extract the complete release ZIP, not Seeker.exe alone.");
    // Waits for Enter only in an interactive Windows session, so the message stays readable before
    // the console closes.
    if (OperatingSystem.IsWindows() && Environment.UserInteractive) Console.ReadLine();
    return;
}

// Used both by a second instance and by the ApplicationStarted callback; a failure to launch a
// browser is printed rather than thrown.
static void OpenSeekerBrowser()
{
    try
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "http://127.0.0.1:20801",
            UseShellExecute = true
        });
    }
    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
    {
        Console.Error.WriteLine($"Open http://127.0.0.1:20801 in your browser: {ex.Message}");
    }
}
Mutex? instanceMutex = null;
#pragma warning disable CA1416
if (OperatingSystem.IsWindows())
{
    // With initiallyOwned true, ownsInstance comes back false when another process already holds
    // this name; the Local prefix limits the name to the current session.
    instanceMutex = new Mutex(true, @"Local\OBVOVIO.Seeker.Port20801", out var ownsInstance);
    if (!ownsInstance)
    {
        OpenSeekerBrowser();
        instanceMutex.Dispose();
        return;
    }
}
#pragma warning restore CA1416
// A using on a null mutex is allowed; on Windows the mutex stays held until the server stops.
using (instanceMutex)
{
    var builder = WebApplication.CreateBuilder(new WebApplicationOptions
    {
        Args = args,
        ContentRootPath = contentRoot,
        WebRootPath = "wwwroot"
    });

    builder.WebHost.UseUrls("http://127.0.0.1:20801");
    builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(options =>
    {
        options.SerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase;
    });
    builder.Services.AddSingleton<SearchStore>();
    builder.Services.AddSingleton<IndexCoordinator>();

    var app = builder.Build();

    // 127.0.0.1 以外のHostヘッダー、およびループバック以外の接続を拒否する。
    app.Use(async (ctx, next) =>
    {
        if (!string.Equals(ctx.Request.Host.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
            ctx.Request.Host.Port != 20801 ||
            ctx.Connection.RemoteIpAddress is null ||
            !System.Net.IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress))
        { ctx.Response.StatusCode = 403; return; }
        // Any method other than GET or HEAD must carry the header X-Seeker-Request: 1, which a
        // plain cross-site form post cannot add.
        if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method) &&
            ctx.Request.Headers["X-Seeker-Request"].ToString() != "1")
        {
            ctx.Response.StatusCode = 403;
            return;
        }
        await next();
    });
    // Must come before UseStaticFiles so that "/" is rewritten to index.html before static files
    // are served.
    app.UseDefaultFiles();   // wwwroot/index.html
    app.UseStaticFiles();    // wwwroot

    // 状態・設定対象フォルダ一覧
    app.MapGet("/api/status", (SearchStore store, IndexCoordinator worker) =>
        Results.Ok(new { statistics = store.GetStatistics(), progress = worker.Snapshot() }));

    app.MapGet("/api/roots", (SearchStore store) => Results.Ok(store.GetRoots()));
    app.MapPost("/api/roots", (AddRootRequest request, SearchStore store, IndexCoordinator worker) =>
    {
        // Returns 409 while indexing runs; otherwise a blank path gets 400, and IO, argument or
        // permission errors from AddRoot come back as 400 with their message.
        if (worker.IsRunning) return Results.Conflict(new { message = "索引作成中はフォルダを追加できません。" });
        if (string.IsNullOrWhiteSpace(request.Path)) return Results.BadRequest(new { message = "フォルダのパスを入力してください。" });
        try { return Results.Ok(store.AddRoot(request.Path)); }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        { return Results.BadRequest(new { message = ex.Message }); }
    });
    // 登録済みフォルダの削除
    app.MapDelete("/api/roots/{id:int}", (int id, SearchStore store, IndexCoordinator worker) =>
        worker.IsRunning ? Results.Conflict(new { message = "索引作成中はフォルダを削除できません。" }) : store.RemoveRoot(id) ? Results.Ok(new { removed = true }) : Results.NotFound());

    // 索引(再)作成の開始・取消（進捗はポーリングで取得）
    app.MapPost("/api/index/start", (IndexCoordinator worker) =>
        worker.Start() ? Results.Accepted("/api/status") : Results.Conflict(new { message = "索引作成は既に実行中です。" }));
    // Always answers 200; the body carries whatever Cancel returned.
    app.MapPost("/api/index/cancel", (IndexCoordinator worker) => Results.Ok(new { cancelling = worker.Cancel() }));

    // 全文検索（1ページ最大20件）
    app.MapGet("/api/search", (string? q, string? ext, int? page, int? matches, string? mode, SearchStore store) =>
    {
        // The mode is checked before the query, so an invalid mode gets 400 even when q is empty.
        if (!SearchQueryParser.TryParseMode(mode, out var searchMode))
            return Results.BadRequest(new { message = "検索モードは auto、keyword、natural のいずれかを指定してください。" });
        // A blank query returns an empty first page with page size 20 without calling the store.
        if (string.IsNullOrWhiteSpace(q))
            return Results.Ok(new SearchPage(Array.Empty<SearchHit>(), 0, 1, 20, 0, Array.Empty<string>(), Array.Empty<MatchGroup>(), null));
        if (q.Length > 160)
            return Results.BadRequest(new { message = "検索語は160文字以下にしてください。" });
        if (matches is < 1)
            return Results.BadRequest(new { message = "一致条件数は1以上で指定してください。" });
        // The page is clamped to 1..1000, so page=0 becomes 1 and page=5000 becomes 1000; a null
        // matches value is passed on unchanged.
        return Results.Ok(store.Search(q, ext, Math.Clamp(page ?? 1, 1, 1000), matches, searchMode));
    });
    // 検索結果から元ファイル、または対象外の形式ならそのフォルダを開く（パスはDB保存値を使い、クエリへ入れない）。
    app.MapPost("/api/files/{id:long}/open", (long id, SearchStore store) =>
    {
        // The path is looked up only by id from the store, so the client never supplies a file
        // path.
        var path = store.GetFileForOpening(id);
        if (path is null) return Results.NotFound(new { message = "対象ファイルが見つかりません。" });
        if (!File.Exists(path)) return Results.NotFound(new { message = "元ファイルが存在しません。再索引してください。" });
        try
        {
            // Listed extensions are launched with their associated application; any other file
            // opens in Explorer with the file selected.
            if (new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    ".pdf", ".txt", ".csv", ".tsv", ".md", ".log", ".json", ".xml",
                    ".docx", ".xlsx", ".pptx", ".doc", ".xls", ".ppt",
                    ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tiff", ".webp",
                    ".dwg", ".dxf", ".step", ".stp", ".glb", ".gltf"
                }.Contains(Path.GetExtension(path)))
            {
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                return Results.Ok(new { opened = true, mode = "file" });
            }
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"/select,\"{path}\"", UseShellExecute = true });
            return Results.Ok(new { opened = true, mode = "explorer" });
        }
        catch (Exception ex) when (ex is IOException or Win32Exception or InvalidOperationException)
        {
            return Results.Problem("ファイルを開けませんでした。関連付けとアクセス権限をご確認ください。");
        }
    });
    // Runs after routes are mapped but before Run, so on failure the process exits without ever
    // listening.
    try
    {
        app.Services.GetRequiredService<SearchStore>().Initialize();
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"Seeker cannot initialize index.sqlite: {ex.Message}");
        Console.Error.WriteLine("Check that the Seeker.exe directory is writable.");
        if (OperatingSystem.IsWindows() && Environment.UserInteractive) Console.ReadLine();
        return;
    }
    app.MapGet("/api/version", () => Results.Ok(new { version = "0.5.3" }));
    Console.WriteLine("Seeker 0.5.3: http://127.0.0.1:20801");
    Console.WriteLine($"Index database: {app.Services.GetRequiredService<SearchStore>().DatabasePath}");
    // Skipped with --no-browser or SEEKER_NO_BROWSER=1; registering on ApplicationStarted means
    // the port is already listening when the browser opens.
    if (OperatingSystem.IsWindows() && !args.Contains("--no-browser", StringComparer.OrdinalIgnoreCase)
        && Environment.GetEnvironmentVariable("SEEKER_NO_BROWSER") != "1")
        app.Lifetime.ApplicationStarted.Register(OpenSeekerBrowser);
    app.Run();
}

// Web APIが受け取る検索対象フォルダ
public sealed record AddRootRequest(string Path);
