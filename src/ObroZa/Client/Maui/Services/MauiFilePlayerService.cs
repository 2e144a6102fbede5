using EmbedIO;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.LocalWeb;
using Microsoft.Maui.Controls.PlatformConfiguration;
using ObroZa.Client.Maui.Helpers;

namespace ObroZa.Client.Maui.Services
{
    /// <summary>
    /// enables the application to display HTML, video, and PDF files.
    /// </summary>
    public class MauiFilePlayerService : IFilePlayerService
    {
        private WebServer? webserver;
        private IContainerService? _containerService;
        /// <summary>
        /// Method, That Serves url to html file
        /// </summary>
        public async Task<string> GetHtmlUri(string filePath, IContainerService containerService)
        {
            // The port is chosen before the server binds to it, so another process could take it
            // in between.
            var port = LocalHttpHelper.FreeTcpPort();
            var url = string.Format(LocalWebConstants.BaseUrl, port);
            _containerService = containerService;
            // The outer await only waits for the inner task to start, not for the server to
            // finish, so the URL returns while the server keeps running in the background until it
            // is disposed.
            await Task.Factory.StartNew(async () =>
            {
                using (var server = webserver = new WebServer(HttpListenerMode.EmbedIO, url))
                {
                    server.WithModule(new LocalWebVaultModule(containerService, LocalWebConstants.ReaderContext, filePath));
                    await server.RunAsync();
                }
            });
            return url;
        }

        /// <summary>
        /// Method, That Serves url to video/mp4 file
        /// </summary>
        public async Task<string> GetVideoUrl(string filePath, IContainerService containerService)
        {
            _containerService = containerService;
            var port = LocalHttpHelper.FreeTcpPort();
            var url = string.Format(LocalWebConstants.BaseUrl, port);
            await Task.Factory.StartNew(async () =>
            {
                // The server is stored in the field, so CloseAsync can stop it.
                using (webserver = new WebServer(HttpListenerMode.EmbedIO, url))
                {
                    webserver.WithCors("*", "*", "*");
                    webserver.WithModule(new LocalVideoVaultModule(containerService, LocalVideoConstants.ReaderContext, filePath));
                    await webserver.RunAsync();
                }
            });
            // The reader context is appended so the player requests the path the video module
            // serves.
            return url + LocalVideoConstants.ReaderContext;
        }

        /// <summary>
        /// Method, That Serves url to Pdf file
        /// </summary>
        public async Task<string> GetPdfUri(string filePath, IContainerService containerService)
        {
            _containerService = containerService;
            containerService.Open(filePath, "rb", false);
            var filename = containerService.filename;

            using var stream = containerService.OpenFileEx(filename, "rb");
            var memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);

            memoryStream.Seek(0, SeekOrigin.Begin);
            // A data URI lets the viewer load the PDF without a local server; the whole file is
            // held in memory and grows by about a third as Base64, e.g. 3 MB becomes 4 MB.
            return @"data:application/pdf;base64," + Convert.ToBase64String(memoryStream.ToArray());
        }

        /// <summary>
        /// Method, The application to close the containerService
        /// </summary>
        public async Task CloseAsync()
        {
            // Either field may be null if no content was opened yet.
            _containerService?.Close(false);
            webserver?.Dispose();
        }

        public async Task<string> GetVideoMp4Url(string filePath, IContainerService containerService) => "";
    }
}
