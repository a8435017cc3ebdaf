/*
 * ASP.NET Core startup for the hosted modes. It registers the directory provider, the draft search
 * service, Hangfire and MVC controllers. It then starts the Hangfire server, serves the Hangfire
 * dashboard and starts the draft search service before routing requests.
 */
using System;
using DraftSearch.Console.DirectoryProvider;
using DraftSearch.Console.Pipe;
using DraftSearch.Server;
using DraftSearch.Server.Processor;
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Hangfire.SQLite;
using Newtonsoft.Json;
using DraftRecognizer.Common;
using log4net;
using Pilot.Connection;
using DraftSearch.Server.Pipe;

namespace DraftSearch.Console
{
    public class Startup : StartupBase
    {

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public override void ConfigureServices(IServiceCollection services)
        {
            var factory = new DirectoryProviderFactory();
            // Read once here, so every transient provider created later uses this same file name.
            var settingsFileName = Configuration.GetValue<string>("AppSettings:ConnectionSettingsFileName");
            services.AddTransient(s => factory.CreateDirectoryProvider(settingsFileName));

            services.AddDraftSearchService();
            // Must follow the directory provider registration above, because it resolves
            // IDirectoryProvider to find the database directory.
            services.AddHangfireWithConfiguration();
            services.AddRouting();
            services.AddControllers();
        }

        public override void Configure(IApplicationBuilder app)
        {
            app.UseHangfireServerWithOptions();
            // The dashboard is served under the /status path.
            app.UseHangfireDashboard("/status");
            app.UseDraftSearchService();

            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapHangfireDashboard();
            });
        }
    }
}
