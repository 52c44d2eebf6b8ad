/*
 * Boots the WPF application. It sets the Ukrainian culture on the startup thread, builds the
 * service container, attaches global exception handlers, cleans the temp folder and registers a
 * shared converter resource. It then shows the main window on the settings view and either opens
 * the first-run settings dialog or loads and syncs the photo list. Closing goes through a flag and
 * the image processor: a close request made during processing cancels the work and waits for the
 * processor's change event, and otherwise photos and settings are saved before shutdown. Every
 * service comes from the static container, which exists only once startup has built it.
 */
using Microsoft.Extensions.DependencyInjection;
using MetaCollect;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TorneRex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set once the user asks to close; OnCanCloseWindow finishes the shutdown only when this
        /// is true and the processor is idle.
        /// </summary>
        private bool isMainWindowClosing = false;

        /// <summary>
        /// Assigned once in OnStartup; it stays null if building the container fails, a case
        /// HandleException allows for.
        /// </summary>
        private static IServiceProvider Container { get; set; }
        public static IServiceProvider Services => Container;

        protected override async void OnStartup(StartupEventArgs e)
        {
            try
            {

                // Set before the container is built so objects created on this thread format
                // numbers and dates with this culture; other threads keep their own culture.
                CultureInfo culture = new CultureInfo("uk-UA");
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;

                Container = await ConfigureDependencies();
                // The handlers are attached only after the container exists, so a failure while
                // building it lands in the catch below instead.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                Dispatcher.UnhandledException += Dispatcher_UnhandledException;

                var imageProcessor = Container.GetRequiredService<ImageProcessor>();
                // Lets a close request made during processing complete once the processor reports
                // a change and is idle.
                imageProcessor.OnProcessingChanged += OnCanCloseWindow;

                var fileOperations = Container.GetRequiredService<FileOperations>();
                fileOperations.CleanTempFolder();

                // Added to the application resources before the main window is resolved, so the
                // window's XAML can find the converter by its key.
                RegisterImageToPreviewConverter();

                //start with settings
                var navService = Container.GetRequiredService<NavigationService>();
                var navViewStore = Container.GetRequiredService<NavViewStore>();
                navService.Navigate<SettingsViewModel>(navViewStore.MainSettingsView);

                var mainWindow = Container.GetRequiredService<MainWindow>();
                mainWindow.Closing += MainWindow_Closing;
                mainWindow.Show();

                var settings = Container.GetRequiredService<Settings>();
                var dialogViewModelSingleton = Container.GetRequiredService<DialogViewModelSingleton>();

                // On a first run (base settings not completed) the settings dialog opens and photo
                // loading is skipped; otherwise the saved photo list is loaded and synced.
                if (!settings.BaseSettingsCompleted)
                {
                    dialogViewModelSingleton.ShowDialog<FirstSettingsViewModel>(Dialogs.FirstSettings, isLarge: true,
                        title: "Перше налаштування",
                        ok: "Зберегти",
                        cancelText: "Вiдмiнити");

                }
                else
                {
                    var photoList = Container.GetRequiredService<PhotoListService>();
                    await photoList.LoadAndSyncPhotoList(false);
                }
            }
            catch (Exception ex)
            {
                // Any startup failure is logged and shown, and then the process ends with exit
                // code 1.
                HandleException(ex);
                Environment.Exit(1);
            }
        }

        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Cancel is set before any await because this async void handler returns to WPF at its
            // first await; the window is later ended by Shutdown, not by letting this Closing go
            // through.
            e.Cancel = true;
            isMainWindowClosing = true;

            var imageProcessor = Container.GetRequiredService<ImageProcessor>();
            bool isProcessing = imageProcessor.IsProcessing;

            var fileOperations = Container.GetRequiredService<FileOperations>();
            // Temp files are removed on every close request, whether or not processing is still
            // running.
            fileOperations.CleanTempFolder();

            if (isProcessing)
            {
                e.Cancel = true;
                // The window stays open while the processor stops; OnCanCloseWindow saves and
                // shuts down once the processor reports it is no longer processing.
                imageProcessor.CancelProcess();
            }
            else
            {
                await SaveBeforeExit();
                e.Cancel = false;
                Shutdown();
            }
        }

        private void RegisterImageToPreviewConverter()
        {
            var resConverter = new TorneRex.ImagePathToPreviewBitmapConverter(Container.GetRequiredService<SidePreviewsStore>());
            Resources.Add("PathToPreviewBitmapConverter", resConverter);
        }

        private async void OnCanCloseWindow()
        {
            // Processor changes also happen when no close was requested; those changes, and
            // changes while work is still running, are ignored.
            if (!isMainWindowClosing || Container.GetRequiredService<ImageProcessor>().IsProcessing)
            {
                return;
            }

            await SaveBeforeExit();
            this.Shutdown();
        }

        /// <summary>
        /// Saves in a fixed order: previous photos, then main settings, then filter settings. An
        /// exception skips the remaining saves and is logged and shown but not rethrown, so the
        /// callers still shut down.
        /// </summary>
        private async Task SaveBeforeExit()
        {
            try
            {
                var imagesStore = Container.GetRequiredService<ImagesStore>();
                var settingsFactory = Container.GetRequiredService<SettingsFactory>();
                var mainSettings = Container.GetRequiredService<Settings>();
                var filterSettings = Container.GetRequiredService<FilterSettings>();

                await imagesStore.SavePreviousPhotosAsync();
                await settingsFactory.SaveSettingsAsync(mainSettings);
                await settingsFactory.SaveSettingsAsync(filterSettings);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        private static async Task<IServiceProvider> ConfigureDependencies()
        {
            var serviceCollection = new ServiceCollection();
            // Singletons are registered first and asynchronously, then view models, then the main
            // window; the provider is built only after all three.
            await AddSingletonsDeps.AddSingletons(serviceCollection);
            AddViewModelsDeps.AddViewModels(serviceCollection);
            AddMainWindowDeps.AddMainWindow(serviceCollection);

            return serviceCollection.BuildServiceProvider();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; the cast then gives null and
            // HandleException returns without doing anything.
            HandleException(e.ExceptionObject as Exception);
        }

        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            HandleException(e.Exception);
            // Marking the exception handled keeps the application running after the message is
            // shown.
            e.Handled = true;
        }

        private void HandleException(Exception ex)
        {
            if (ex == null) return;

            // the container is not there yet when building it failed
            var logger = Container?.GetRequiredService<IAppLogger>() ?? new AppLogger();
            string message = "Не оброблена помилка в додатку";

            // The log gets the full exception, while the message box shows only its Message text.
            logger.Error(ex, message);

            MessageBox.Show($"{message}: {ex.Message}", "Помилка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

}
