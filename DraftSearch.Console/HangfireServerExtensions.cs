/*
 * Configures Hangfire to keep its jobs in a SQLite file in the server directory, and runs a
 * Hangfire server that resolves job objects from the application container.
 */
using System.IO;
using DraftRecognizer.Common;
using Hangfire;
using Hangfire.SQLite;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace DraftSearch.Console
{
    internal static class HangfireServerExtensions
    {
        public static IServiceCollection AddHangfireWithConfiguration(this IServiceCollection services)
        {
            // Builds a temporary provider from the registrations made so far, so
            // IDirectoryProvider must be registered before this call, as Startup does.
            var serviceProvider = services.BuildServiceProvider();
            var directoryProvider = serviceProvider.GetService<IDirectoryProvider>();
            var sqlitePath = Path.Combine(directoryProvider.GetServerDirectory(), "hangfire.tsdb");

            services.AddHangfire(configuration =>
            {
                configuration
                    .SetDataCompatibilityLevel(CompatibilityLevel.Version_170)
                    .UseSimpleAssemblyNameTypeSerializer()
                    .UseRecommendedSerializerSettings()
                    .UseSQLiteStorage($"Data Source={sqlitePath};", new SQLiteStorageOptions
                    {
                       PrepareSchemaIfNecessary = !File.Exists(sqlitePath)
                    });
            });

            return services;
        }

        public static IApplicationBuilder UseHangfireServerWithOptions(this IApplicationBuilder app)
        {
            var options = new BackgroundJobServerOptions
            {
                Activator = new ContainerJobActivator(app.ApplicationServices),
                WorkerCount = 1,
                Queues = new[] { "indexing", "search" }
            };

            app.UseHangfireServer(options);
            return app;
        }
    }
}
