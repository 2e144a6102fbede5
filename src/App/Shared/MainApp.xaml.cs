/*
 * Hosts the MAUI application and keeps download packages alive across runs. The constructor
 * reserves a loopback port, starts an EmbedIO web server on it in the background and fills shared
 * values in AppConstants. OnStart reads stored DownloadPackages rows into Holder.PackageList. Each
 * page-disappearing event writes back the packages that are partly saved, replacing the table.
 * Holder.PackageList is the shared state that both paths use.
 */
namespace App.Shared
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Controls.Xaml;
    using Microsoft.Maui;
    using Microsoft.Maui.Graphics;
    using Microsoft.Maui.Controls.Shapes;
    
    
    public partial class MainApp : global::Microsoft.Maui.Controls.Application
    {
        
        /// <summary>
        /// Each operation gets its own short-lived context from this factory, so no context is
        /// shared between OnStart and the disappearing handler.
        /// </summary>
        private global::Microsoft.EntityFrameworkCore.IDbContextFactory<global::ObroZa.Client.Core.Data.ClientAppDbContext> dbContextFactory;
        
        private readonly global::ObroZa.Client.Core.Services.Contracts.IBitDeviceCoordinator bitDeviceCoordinator;
        
        private readonly global::ObroZa.Client.Core.Services.IWindowEventsService windowEventsService;
        
        public MainApp(MainPage2 mainPage, global::ObroZa.Client.Core.Services.Contracts.IBitDeviceCoordinator bitDeviceCoordinator, global::Microsoft.EntityFrameworkCore.IDbContextFactory<global::ObroZa.Client.Core.Data.ClientAppDbContext> dbContextFactory, global::ObroZa.Client.Core.Services.IWindowEventsService windowEventsService)
        {
            this.dbContextFactory = dbContextFactory;
            this.bitDeviceCoordinator = bitDeviceCoordinator;
            // The handler is subscribed before InitializeComponent and runs on every
            // page-disappearing event, so the stored table is rewritten each time.
            global::Microsoft.Maui.Controls.Application.Current.PageDisappearing += this.OnPageDisappearing;
            this.InitializeComponent();
            // The chosen port goes into AppConstants so other code can reach the local server, and
            // it is formatted into the server URL template.
            global::ObroZa.Shared.Dtos.AppConstants.FreePort = FindFreePort();
            string serverUrl = string.Format(ResourceStrings.LookupText(40046), global::ObroZa.Shared.Dtos.AppConstants.FreePort);
            // StartNew with an async lambda returns a Task<Task> that is not awaited, so the
            // server runs in the background while the constructor continues. The server is
            // disposed only after RunAsync ends, and the default token never cancels it.
            global::System.Threading.Tasks.Task.Factory.StartNew<global::System.Threading.Tasks.Task>(async () =>
            {
                using (global::EmbedIO.WebServer server = new global::EmbedIO.WebServer(global::EmbedIO.HttpListenerMode.EmbedIO, new string[] { serverUrl }))
                {
                    // The same looked-up value is passed for origins, headers and methods.
                    global::EmbedIO.WebModuleContainerExtensions.WithCors(server, ResourceStrings.LookupText(39949), ResourceStrings.LookupText(39949), ResourceStrings.LookupText(39949));
                    // The factory lambda builds a new StreamController each time the module asks
                    // for one, so controllers share no instance state.
                    global::EmbedIO.WebModuleContainerExtensions.WithWebApi(server, ResourceStrings.LookupText(40102), module =>
                        global::EmbedIO.WebApi.WebApiModuleExtensions.WithController<global::ObroZa.Client.Maui.LocalWeb.StreamController>(module, () => new global::ObroZa.Client.Maui.LocalWeb.StreamController()));
                    await server.RunAsync(default(global::System.Threading.CancellationToken));
                }
            });
            this.MainPage = new global::Microsoft.Maui.Controls.NavigationPage(mainPage);
            // This blocks the constructor until the device id is returned.
            global::ObroZa.Shared.Dtos.AppConstants.DeviceKey = bitDeviceCoordinator.GetDeviceId().GetAwaiter().GetResult();
            global::ObroZa.Shared.Dtos.AppConstants.DownloadsFolder = global::System.IO.Path.Combine(global::Microsoft.Maui.Storage.FileSystem.AppDataDirectory, ResourceStrings.LookupText(40108));
            this.windowEventsService = windowEventsService;
        }
        
        private async void OnPageDisappearing(object sender, global::Microsoft.Maui.Controls.Page page)
        {
            try
            {
                this.windowEventsService.WindowClosing();
                global::System.Collections.Generic.List<global::ObroZa.Shared.Dtos.Download.DownloadPackageDto> packages = new global::System.Collections.Generic.List<global::ObroZa.Shared.Dtos.Download.DownloadPackageDto>();
                // Only packages whose SaveProgress, cast to int, is strictly between 0 and 100 are
                // kept. A value of 50 is kept, while 0 (not started) and 100 (finished) are
                // dropped.
                global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Where(global::ObroZa.Client.Core.Utils.Holder.PackageList, package => (int)(package.SaveProgress) > 0 
                            && ((int)(package.SaveProgress) < 100))).ForEach(async package =>
                {
                    // A JSON round-trip turns each live package into a detached
                    // DownloadPackageDto, matching on property names.
                    string json = global::Newtonsoft.Json.JsonConvert.SerializeObject(package);
                    packages.Add(global::Newtonsoft.Json.JsonConvert.DeserializeObject<global::ObroZa.Shared.Dtos.Download.DownloadPackageDto>(json));
                });
                using global::ObroZa.Client.Core.Data.ClientAppDbContext dbContext = await this.dbContextFactory.CreateDbContextAsync(default(global::System.Threading.CancellationToken));
                using global::Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = await dbContext.Database.BeginTransactionAsync(default(global::System.Threading.CancellationToken));
                // ExecuteDeleteAsync removes every row in the database directly, inside the
                // transaction. If any later step throws, the transaction is disposed uncommitted
                // and the old rows remain.
                await global::Microsoft.EntityFrameworkCore.RelationalQueryableExtensions.ExecuteDeleteAsync(dbContext.DownloadPackages, default(global::System.Threading.CancellationToken));
                await dbContext.SaveChangesAsync(default(global::System.Threading.CancellationToken));
                await dbContext.AddRangeAsync(packages, default(global::System.Threading.CancellationToken));
                await dbContext.SaveChangesAsync(default(global::System.Threading.CancellationToken));
                // The empty catch below swallows every failure, so nothing is reported when saving
                // fails.
                await transaction.CommitAsync(default(global::System.Threading.CancellationToken));
            }
            catch (global::System.Exception)
            {
            }
        }
        
        /// <summary>
        /// Binding to port 0 lets the OS assign a free loopback port. The listener is stopped so
        /// the web server can bind that port number.
        /// </summary>
        public static int FindFreePort()
        {
            global::System.Net.Sockets.TcpListener listener = new global::System.Net.Sockets.TcpListener(global::System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((global::System.Net.IPEndPoint)(listener.LocalEndpoint)).Port;
            listener.Stop();
            return port;
        }
        
        protected override async void OnStart()
        {
            try
            {
                using global::ObroZa.Client.Core.Data.ClientAppDbContext dbContext = await this.dbContextFactory.CreateDbContextAsync(default(global::System.Threading.CancellationToken));
                // Each stored DTO is converted back to a Downloader.DownloadPackage by a JSON
                // round-trip and appended to Holder.PackageList, which is not cleared first.
                await global::Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ForEachAsync(dbContext.DownloadPackages, packageDto =>
                {
                    global::ObroZa.Client.Core.Utils.Holder.PackageList.Add(global::Newtonsoft.Json.JsonConvert.DeserializeObject<global::Downloader.DownloadPackage>(global::Newtonsoft.Json.JsonConvert.SerializeObject(packageDto)));
                }, default(global::System.Threading.CancellationToken));
                // base.OnStart runs only if loading succeeds; an exception skips it and is
                // silently caught.
                base.OnStart();
            }
            catch (global::System.Exception)
            {
            }
        }
    }
}
