/*
 * Tests the local HTTP layer that exposes vault contents: two EmbedIO modules that serve container
 * entries, a Web API controller that hands out an HLS playlist, and the zip-based container
 * service's handling of a vault it cannot open. Each HTTP test goes through Serve, which starts a
 * fresh server on a free loopback port with whatever a test registers, requests all paths in
 * parallel and returns the responses in path order. Container access is replaced by
 * MemoryContainer, so the modules read dictionary entries keyed by their full request path, prefix
 * included.
 */
using System.IO.Compression;
using System.Net;
using EmbedIO;
using EmbedIO.WebApi;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.Helpers;
using ObroZa.Client.Maui.LocalWeb;
using ObroZa.Client.Maui.Services;
using ObroZa.Shared.Dtos;

namespace ObroZa.Tests;

public class LocalWebTests
{
    /// <summary>A container whose files are held in memory; a file named "broken" fails to open.</summary>
    sealed class MemoryContainer(Dictionary<string, byte[]> files) : IContainerService
    {
        /// <summary>
        /// Keys are full paths such as "/LocalVaultVideos/a b.unknown", so lookups see the path the
        /// module builds, not the raw URL.
        /// </summary>
        public bool FileExists(string fileName) => files.ContainsKey(fileName);
        /// <summary>
        /// Key and password are ignored and each call returns a new MemoryStream over the stored
        /// array; the indexer throws KeyNotFoundException for an absent name, and any name
        /// containing "broken" throws an IOException whose message the video test expects back as
        /// the reason phrase.
        /// </summary>
        public Stream OpenFile(string fileName, string key, string password = "") =>
            fileName.Contains("broken") ? throw new IOException("damaged") : new MemoryStream(files[fileName]);
        /// <summary>
        /// Open and Close do nothing and Active is always true; the remaining members throw, so a
        /// test fails loudly if a module reaches them.
        /// </summary>
        public void Open(string filePath, string key, bool readOnly = false) { }
        public void Close(bool force = false) { }
        public bool Active => true;
        public string filename => "";
        public void Init(string key) => throw new NotImplementedException();
        public Stream OpenFileEx(string fileName, string key) => throw new NotImplementedException();
        public Stream CreateFileEx(string fileName) => throw new NotImplementedException();
        public RioContentInfoDto GetContentInfo(string filePath, string fileName) => throw new NotImplementedException();
        public s3jsonDto GetJsonInfo(string Filepath) => throw new NotImplementedException();
        public Stream GetStream(string filePath, string fileName) => throw new NotImplementedException();
        public void DeleteFile(string fileName) => throw new NotImplementedException();
        public RioProductDto GetProduct() => throw new NotImplementedException();
        public int GetLibVer() => throw new NotImplementedException();
        public void SetLibVer(int libVer) => throw new NotImplementedException();
    }

    /// <summary>
    /// Task.WhenAll keeps the order of paths, and GetAsync buffers each body by default, so the
    /// content stays readable after the using statements dispose the client and the server.
    /// </summary>
    static async Task<HttpResponseMessage[]> Serve(Func<WebServer, WebServer> configure, params string[] paths)
    {
        var url = $"http://127.0.0.1:{LocalHttpHelper.FreeTcpPort()}";
        using var server = configure(new WebServer(HttpListenerMode.EmbedIO, url));
        // RunAsync is not awaited, so the server keeps listening in the background while the
        // requests go out.
        _ = server.RunAsync();
        using var client = new HttpClient();
        return await Task.WhenAll(paths.Select(path => client.GetAsync(url + path)));
    }

    /// <summary>
    /// Shared fixture: 20000 bytes under a name with a space and an extension with no known type,
    /// and a one-byte file that OpenFile refuses to open.
    /// </summary>
    static readonly Dictionary<string, byte[]> Files = new()
    {
        ["/LocalVaultVideos/a b.unknown"] = new byte[20000],
        ["/LocalVaultVideos/broken.ts"] = [1],
    };

    [Fact]
    public async Task VideoModuleServesContainerFilesWith404And500()
    {
        // The URL escapes the space as %20 while the key holds a literal space, so the 200
        // response shows the path is unescaped before lookup; the three responses cover found,
        // absent and failing-to-open.
        var responses = await Serve(server => server.WithModule(new LocalVideoVaultModule(new MemoryContainer(Files), "/LocalVaultVideos", "x.vault")),
            "/LocalVaultVideos/a%20b.unknown", "/LocalVaultVideos/missing.ts", "/LocalVaultVideos/broken.ts");
        Assert.Equal(HttpStatusCode.OK, responses[0].StatusCode);
        // With an extension the module does not know, the video module answers with the generic
        // binary type.
        Assert.Equal("application/octet-stream", responses[0].Content.Headers.ContentType!.MediaType);
        Assert.Equal(20000, (await responses[0].Content.ReadAsByteArrayAsync()).Length);
        Assert.Equal(HttpStatusCode.NotFound, responses[1].StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, responses[2].StatusCode);
        Assert.Equal("damaged", responses[2].ReasonPhrase);
    }

    [Fact]
    public async Task WebModuleDefaultsToHtmlWith404()
    {
        var files = new Dictionary<string, byte[]> { ["/page.unknown"] = [60] };
        // Mounted at "/", so the key is just "/page.unknown"; the same unknown extension that gave
        // a binary type above is served as text/html here, and the single stored byte comes back
        // as the one-character body "<".
        var responses = await Serve(server => server.WithModule(new LocalWebVaultModule(new MemoryContainer(files), "/", "x.vault")), "/page.unknown", "/none.html");
        Assert.Equal("text/html", responses[0].Content.Headers.ContentType!.MediaType);
        Assert.Equal("<", await responses[0].Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, responses[1].StatusCode);
    }

    [Fact]
    public async Task StreamControllerServesPlaylistOnceToAKnownClient()
    {
        // The controller keeps no state of its own in this test; everything it uses lives in
        // AppConstants statics, and each Serve call starts a new server, so those statics are the
        // only thing carried between requests.
        AppConstants.M3u8ClientId = null;
        AppConstants.M3u8ClientSecret = "secret";
        // The factory builds a new controller for each request, and the same routes are reused for
        // all three servers.
        var routes = (WebServer server) => server.WithWebApi("/api", module => module.WithController(() => new StreamController()));
        // With no client id set, the playlist is not served.
        Assert.Equal(HttpStatusCode.NotFound, (await Serve(routes, "/api/file.m3u8"))[0].StatusCode);
        AppConstants.M3u8ClientId = "client";
        AppConstants.M3u8File = "#EXTM3U";
        var response = (await Serve(routes, "/api/file.m3u8"))[0];
        Assert.Equal("text/plain", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("#EXTM3U", await response.Content.ReadAsStringAsync());
        // Serving the playlist clears the secret, and the third request then gets 404, which is
        // what the test name calls serving once.
        Assert.Null(AppConstants.M3u8ClientSecret);
        Assert.Equal(HttpStatusCode.NotFound, (await Serve(routes, "/api/file.m3u8"))[0].StatusCode);
    }

    [Fact]
    public void VaultOpensAndStopsAtTheRootDataPlaceholderKey()
    {
        // A vault is built as a zip archive whose only entry, "$root", holds a Base64 string of 16
        // bytes.
        var vault = Path.Combine(Directory.CreateTempSubdirectory().FullName, "content.vault");
        using (var zip = ZipFile.Open(vault, ZipArchiveMode.Create))
            using (var root = new StreamWriter(zip.CreateEntry("$root").Open()))
                root.Write(Convert.ToBase64String(new byte[16]));
        // The ArgumentException must mention "key", case-insensitively.
        var error = Assert.ThrowsAny<ArgumentException>(() => new MauiContainer2022Service().GetContentInfo(vault, "statejson"));
        Assert.Contains("key", error.Message, StringComparison.OrdinalIgnoreCase);
        var service = new MauiContainer2022Service();
        Assert.ThrowsAny<ArgumentException>(() => service.Open(vault, "ENCRYPTION_KEY_PLACEHOLDER"));
        // Opening with FileShare.None would throw if the failed Open had left the vault file open,
        // so this checks that the file is released.
        new FileStream(vault, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        // After the failed Open the same instance still rejects GetStream, and Close can still be
        // called.
        Assert.ThrowsAny<ArgumentException>(() => service.GetStream(vault, "statejson"));
        service.Close();
    }
}
