/*
 * Startup resolves the SQLite path from the required configuration and creates its folder. It then
 * builds the provider from the UI, sync and offline-authorization registrations, migrates the
 * database and opens the window inside the one scope that OnExit disposes before the provider. Any
 * exception during these steps is shown in an error box, and the app shuts down with exit code 1.
 */
using System.IO;
using System.Windows;
using Evvitra.Data.Context;
using Evvitra.Infrastructure.Sync;
using Evvitra.Modules.IdentityAccess.Infrastructure;
using Evvitra.UI.Orchestration;
using Evvitra.UI.WpfApp.ViewModels;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Evvitra.UI.WpfApp;

/// <summary>
/// Arranque de la caja: lee appsettings.json, compone los servicios, aplica las migraciones
/// locales y muestra la ventana principal dentro de un único scope de larga vida.
/// </summary>
public partial class App : Application
{
    private ServiceProvider? _services;
    private IServiceScope? _scope;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Permite escribir el punto decimal en montos enlazados con UpdateSourceTrigger=PropertyChanged.
        FrameworkCompatibilityPreferences.KeepTextBoxDisplaySynchronizedWithTextProperty = false;
        base.OnStartup(e);

        try
        {
            IConfiguration configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false)
                .Build();

            // Environment variables in the configured string are expanded first, so a data source
            // written with a user-folder variable resolves on each machine.
            string connectionString = Environment.ExpandEnvironmentVariables(
                configuration.GetConnectionString("Local")
                ?? throw new InvalidOperationException("Falta ConnectionStrings:Local en appsettings.json."));
            // SQLite does not create missing directories, so the data source's folder is created
            // before migration opens the file.
            Directory.CreateDirectory(Path.GetDirectoryName(
                Path.GetFullPath(new SqliteConnectionStringBuilder(connectionString).DataSource))!);

            // A missing Sync section yields default settings instead of null.
            SyncSettings syncSettings = configuration.GetSection(SyncSettings.SectionName).Get<SyncSettings>()
                ?? new SyncSettings();

            _services = new ServiceCollection()
                .AddSingleton(configuration)
                .AddLogging(logging => logging.AddDebug())
                .AddUiInfrastructure(connectionString)
                .AddUiSyncService(syncSettings)
                .AddWpfOfflineAuthorizationInfrastructure(configuration)
                .AddTransient<MainViewModel>()
                .AddTransient<MainWindow>()
                .BuildServiceProvider();

            _scope = _services.CreateScope();
            // Migration runs in the same long-lived scope before the window is resolved, so the
            // window is built only once the schema is current.
            _scope.ServiceProvider.GetRequiredService<EvvitraDbContextBase>().Database.Migrate();

            MainWindow = _scope.ServiceProvider.GetRequiredService<MainWindow>();
            MainWindow.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No fue posible iniciar EVVAVO.\n\n{ex.Message}",
                "EVVAVO", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The scope goes first because the services it holds come from the provider.
        _scope?.Dispose();
        _services?.Dispose();
        base.OnExit(e);
    }
}
