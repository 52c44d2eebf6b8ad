/*
 * Registers the application-wide services as singletons. Settings must be loaded before
 * registration, so the method is async and the caller has to await it before building the service
 * provider. The logger and the settings objects are created by hand and registered as ready
 * instances, while the container builds the rest on first request.
 */
using MetaCollect;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace TorneRex
{
    internal class AddSingletonsDeps
    {
        public static async Task AddSingletons(IServiceCollection serviceCollection)
        {
            var (settingsService, logger) = await CreateSettings(serviceCollection);

            // The same AppLogger instance that SettingsFactory used while loading settings is
            // registered as IAppLogger, so both share one logger.
            serviceCollection.AddSingleton<IAppLogger>(logger);
            serviceCollection.AddSingleton(settingsService);

            serviceCollection.AddSingleton<ParallelThreadHelper>();
            serviceCollection.AddSingleton<ImageHelper>();
            serviceCollection.AddSingleton<ImagesLoader>();
            serviceCollection.AddSingleton<ChangesDetector>();
            serviceCollection.AddSingleton<FileOperations>();
            serviceCollection.AddSingleton<ImagesStore>();
            serviceCollection.AddSingleton<ImageProcessor>();
            serviceCollection.AddSingleton<ResourceStatistics>();

            serviceCollection.AddSingleton<NavViewStore>();
            serviceCollection.AddSingleton<AppEventsMediator>();
            // NavigationService receives the resolving IServiceProvider as well as the store.
            serviceCollection.AddSingleton(s => new NavigationService(
                                 s.GetRequiredService<NavViewStore>(),
                                 s));
            serviceCollection.AddSingleton<PhotoListService>();
            serviceCollection.AddSingleton<FolderSettings>();
            serviceCollection.AddSingleton<FrontendImageLoader>();
            serviceCollection.AddSingleton<SidePreviewsStore>();
        }

        private static async Task<(SettingsFactory, AppLogger)> CreateSettings(IServiceCollection collection)
        {
            AppLogger logger = new AppLogger();
            SettingsFactory settingsService = new SettingsFactory(logger);
            (Settings settings, FilterSettings filterSettings) = await settingsService.LoadOrCreateSettingsAsync();

            // Settings and FilterSettings are registered as the loaded instances, so every
            // consumer sees the same objects.
            collection.AddSingleton(settings);
            collection.AddSingleton(filterSettings);

            return (settingsService, logger);
        }
    }
}
