/*
 * Starts the built program as its own process and drives it over HTTP. The Server fixture launches
 * one instance for the whole class, gathers its console output and kills it afterwards; the tests
 * check the startup lines, the request guard, folder management, indexing, search and opening
 * files. Instance and database are shared, so a test that adds a root removes it again.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Seeker.Tests;

/// <summary>Starts the built program as the README does, with the stand-ins of stubs/ on PATH.</summary>
public sealed class Server : IDisposable
{
    public readonly HttpClient Client = new() { BaseAddress = new Uri("http://127.0.0.1:20801") };
    /// <summary>
    /// Appended to from the process's event threads, so every read and write locks it.
    /// </summary>
    public readonly StringBuilder Output = new();
    private readonly Process _process;

    public Server()
    {
        // Makes the program start with no roots or documents left from earlier runs.
        TestData.DeleteDatabase();
        _process = Start(TestData.SourceDirectory, Output);
        // Also returns once the process has exited, so a failed start fails the tests at once
        // instead of after the 60-second limit.
        TestData.WaitUntil(() => { lock (Output) return Output.ToString().Contains("Application started") || _process.HasExited; });
    }

    public static Process Start(string workingDirectory, StringBuilder output)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Seeker.dll"));
        // The stubs folder beside src goes first on PATH, so commands the program launches by name
        // are found there first.
        start.Environment["PATH"] = Path.Combine(TestData.SourceDirectory, "..", "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        var process = new Process { StartInfo = start };
        DataReceivedEventHandler collect = (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public string Text { get { lock (Output) return Output.ToString(); } }

    public async Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpMethod method, string url, object? body = null)
    {
        var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
        // The program refuses requests without this header; Client's own helper methods omit it,
        // which the guard test relies on.
        request.Headers.Add("X-Seeker-Request", "1");
        var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement);
    }

    public void Dispose()
    {
        // Kills the whole tree so anything the program launched goes too.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
    }
}

/// <summary>
/// IClassFixture hands every test here the same Server, created before the first test and disposed
/// after the last.
/// </summary>
public class ProgramTests(Server server) : IClassFixture<Server>
{
    [Fact]
    public async Task Start_PrintsItsAddressAndDatabase_AndServesThePageAndVersion()
    {
        Assert.Contains("Seeker 0.5.3: http://127.0.0.1:20801", server.Text);
        // The database sits beside the test binaries even though the process runs in src.
        Assert.Contains("Index database: " + Path.Combine(AppContext.BaseDirectory, "index.sqlite"), server.Text);
        Assert.Contains("<title>Seeker", await server.Client.GetStringAsync("/"));
        Assert.Equal("0.5.3", (await server.Client.GetFromJsonAsync<JsonElement>("/api/version")).GetProperty("version").GetString());
    }

    [Fact]
    public void Start_WithoutThePage_PrintsItsMessageAndStops()
    {
        var output = new StringBuilder();
        // Run in an empty folder, the program has no wwwroot/index.html and must exit within 30
        // seconds.
        using var process = Server.Start(TestData.NewFolder(), output);
        Assert.True(process.WaitForExit(30000));
        // The parameterless WaitForExit also waits for the redirected streams to end, so the
        // message is in output before the check.
        process.WaitForExit();
        Assert.Contains("wwwroot/index.html not found", output.ToString());
    }

    [Fact]
    public async Task Requests_WithAnotherHostOrWithoutTheHeader_AreRefused()
    {
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.PostAsync("/api/index/cancel", null)).StatusCode);
        // Same port but another Host name is refused even for a plain GET.
        var otherHost = new HttpRequestMessage(HttpMethod.Get, "/api/version") { Headers = { Host = "localhost:20801" } };
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.SendAsync(otherHost)).StatusCode);
        var (status, body) = await server.Send(HttpMethod.Post, "/api/index/cancel");
        // With the header the call succeeds; cancelling is false because no pass is running.
        Assert.Equal((HttpStatusCode.OK, false), (status, body.GetProperty("cancelling").GetBoolean()));
    }

    [Fact]
    public async Task Folders_AreAddedListedAndRemoved()
    {
        var folder = TestData.NewFolder();
        var (status, body) = await server.Send(HttpMethod.Post, "/api/roots", new { path = " " });
        Assert.Equal((HttpStatusCode.BadRequest, "フォルダのパスを入力してください。"), (status, body.GetProperty("message").GetString()));
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Send(HttpMethod.Post, "/api/roots", new { path = "relative" })).Status);

        var id = (await server.Send(HttpMethod.Post, "/api/roots", new { path = folder })).Body.GetProperty("id").GetInt32();
        var roots = await server.Client.GetFromJsonAsync<JsonElement>("/api/roots");
        Assert.Contains(roots.EnumerateArray(), r => r.GetProperty("path").GetString() == folder && !r.GetProperty("indexed").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await server.Send(HttpMethod.Delete, $"/api/roots/{id}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await server.Send(HttpMethod.Delete, $"/api/roots/{id}")).Status);
    }

    [Fact]
    public async Task IndexedFiles_AreSearchedAndOpened()
    {
        var folder = TestData.NewFolder();
        var text = TestData.Write(folder, "手順.txt", "配管の設計基準");
        // The empty .zip has no extractor, so only its name, which holds 配管, can match.
        var archive = TestData.Write(folder, "配管.zip", "");
        var gone = TestData.Write(folder, "gone.txt", "配管");
        var id = (await server.Send(HttpMethod.Post, "/api/roots", new { path = folder })).Body.GetProperty("id").GetInt32();

        Assert.Equal(HttpStatusCode.Accepted, (await server.Send(HttpMethod.Post, "/api/index/start")).Status);
        JsonElement status = default;
        // Polls /api/status until running turns false, keeping the last response for the checks
        // below.
        TestData.WaitUntil(() => !(status = server.Client.GetFromJsonAsync<JsonElement>("/api/status").Result).GetProperty("progress").GetProperty("running").GetBoolean());
        Assert.Equal("完了", status.GetProperty("progress").GetProperty("phase").GetString());
        Assert.Equal(3, status.GetProperty("statistics").GetProperty("files").GetInt64());

        var page = await server.Client.GetFromJsonAsync<JsonElement>("/api/search?mode=natural&q=" + Uri.EscapeDataString("配管の設計について知りたい"));
        Assert.Equal(["配管", "設計"], page.GetProperty("terms").EnumerateArray().Select(t => t.GetString()).Take(2));
        var hits = page.GetProperty("items").EnumerateArray().ToDictionary(h => h.GetProperty("name").GetString()!, h => h.GetProperty("id").GetInt64());
        // 手順.txt holds both terms in its text, while the other two files match only 配管, so it
        // ranks first.
        Assert.Equal("手順.txt", hits.Keys.First());
        // An unknown mode, a 161-character query and matches=0 are each answered with 400; an
        // empty query instead just returns no hits.
        foreach (var bad in new[] { "q=a&mode=fuzzy", "q=" + new string('a', 161), "q=a&matches=0" })
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Client.GetAsync("/api/search?" + bad)).StatusCode);
        Assert.Equal(0, (await server.Client.GetFromJsonAsync<JsonElement>("/api/search?q=")).GetProperty("total").GetInt64());

        Assert.Equal("file", (await server.Send(HttpMethod.Post, $"/api/files/{hits["手順.txt"]}/open")).Body.GetProperty("mode").GetString());
        Assert.Equal("explorer", (await server.Send(HttpMethod.Post, $"/api/files/{hits["配管.zip"]}/open")).Body.GetProperty("mode").GetString());
        // Opening shows up in the program's output, as an xdg-open line with the text file's path
        // and a /select, argument with the archive's path.
        TestData.WaitUntil(() => server.Text.Contains("xdg-open: " + text) && server.Text.Contains("/select," + archive));
        // The document stays in the index, so opening it reaches the missing-file check and gets
        // 404 with its message.
        File.Delete(gone);
        var (missing, body) = await server.Send(HttpMethod.Post, $"/api/files/{hits["gone.txt"]}/open");
        Assert.Equal((HttpStatusCode.NotFound, "元ファイルが存在しません。再索引してください。"), (missing, body.GetProperty("message").GetString()));
        Assert.Equal(HttpStatusCode.NotFound, (await server.Send(HttpMethod.Post, "/api/files/999999/open")).Status);
        // Keeps the shared database free of this root for the other tests.
        await server.Send(HttpMethod.Delete, $"/api/roots/{id}");
    }
}
