/*
 * Registers the draft search service and its search index as singletons, then starts the one
 * service instance while the application pipeline is configured.
 */
using System;
using DraftSearch.Server.Processor;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace DraftSearch.Console
{
    internal static class DraftSearchServiceExtensions
    {
        public static IServiceCollection AddDraftSearchService(this IServiceCollection services)
        {
            if (services == null)
                throw new ArgumentNullException(nameof(services));

            services.AddSingleton<ISearchIndex, DraftSearchIndex>();
            services.AddSingleton<DraftSearchService>();

            return services;
        }

        public static IApplicationBuilder UseDraftSearchService(this IApplicationBuilder app)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));
            
            var provider = app.ApplicationServices;
            // Resolving the singleton builds its server, client and pipe service.
            // AddDraftSearchService must have run first, because GetService returns null for an
            // unregistered type.
            var draftSearchService = provider.GetService<DraftSearchService>();
            draftSearchService.Start();
            return app;
        }
    }
}
