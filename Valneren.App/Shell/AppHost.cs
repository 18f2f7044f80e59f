/*
 * Builds the application's service provider over a SQLite database in the given data folder, and
 * offers a licence check used to gate features. Build creates the connection factory and runs
 * migrations before anything is registered. It then registers persistence, licensing, purchase and
 * HTTP clients, and view models. Most registrations are transient, so each resolution gets a new
 * instance. AppHost owns the resulting provider, and Dispose releases it.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

using Valneren.Core.Analytics;
using Valneren.Core.Calendar;
using Valneren.Core.Clients;
using Valneren.Core.Documents;
using Valneren.Core.Licensing;
using Valneren.Core.Persistence;
using Valneren.Core.Region;
using Valneren.Core.Settings;
using Valneren.Core.Tariffs;
using Valneren.Core.Templates;
using Valneren.App.ViewModels;

namespace Valneren.App.Shell;

/// <summary>
/// Turns the licence state into a yes-or-no gate and a user message for features that need a
/// licence.
/// </summary>
public static class LicenseGuard
{
    /// <summary>
    /// Runs the full startup evaluation on every call; only Locked and Expired block, and every
    /// other status lets the feature run.
    /// </summary>
    public static bool IsBlocked(LicenseManager license)
    {
        LicenseStatus status = license.EvaluateOnStartup().Status;
        return status is LicenseStatus.Locked or LicenseStatus.Expired;
    }

    /// <summary>
    /// The argument names the unavailable feature inside the sentence, and the message points the
    /// user to the licence page in settings.
    /// </summary>
    public static string Message(string what) =>
        $"Лицензия заблокирована или истекла: {what} недоступно. Купите или активируйте лицензию: Настройки → Лицензия.";
}

public sealed class AppHost : IDisposable
{
    public ServiceProvider Services { get; }

    // Публичный ключ Ed25519 сервера лицензий: им клиент проверяет подписи лицензий и ответов сервера.
    private const string ServerPublicKeyBase64 = "6BWPcJgGOtgwukmXCKjmOUoQbBOHpexZag1zAv1b6Rs=";

    /// <summary>
    /// Address of the licence server for every HTTP client and the update check; the environment
    /// variable VALNEREN_SERVER, when set, points them all at another server.
    /// </summary>
    public static readonly string ServerUrl =
        Environment.GetEnvironmentVariable("VALNEREN_SERVER") ?? "https://license.ixlatro.kz";

    /// <summary>
    /// Private, so instances come only from Build.
    /// </summary>
    private AppHost(ServiceProvider services) => Services = services;

    public static AppHost Build(string dataDir)
    {
        // The database is the file valneren.db directly inside dataDir.
        var connections = new SqliteConnectionFactory(Path.Combine(dataDir, "valneren.db"));
        // Migrations run before the provider exists, so no service can reach an out-of-date
        // schema.
        new MigrationRunner(connections).Run();

        var services = new ServiceCollection();
        services.AddSingleton(connections);
        services.AddSingleton<IMachineIdProvider>(new WindowsMachineIdProvider());
        // Every resolution opens its own connection and wraps it in a new unit of work.
        services.AddTransient<IUnitOfWork>(sp => new UnitOfWork(sp.GetRequiredService<SqliteConnectionFactory>().Open()));
        services.AddTransient<ISettingsRepository, SettingsRepository>();
        services.AddTransient<ILicenseRepository, LicenseRepository>();
        services.AddTransient<IAuditLog, AuditLog>();
        services.AddSingleton<IEd25519Verifier, Ed25519Verifier>();
        services.AddTransient<IClientRepository, ClientRepository>();
        services.AddTransient<ITemplateRepository, TemplateRepository>();
        services.AddTransient<IDocumentRepository, DocumentRepository>();
        services.AddTransient<DocumentIssuer>();
        services.AddTransient<RegistryNumbering>();
        // Registered through a factory so that DocumentRemoval receives a freshly opened unit of
        // work.
        services.AddTransient(sp => new DocumentRemoval(sp.GetRequiredService<IUnitOfWork>()));
        services.AddTransient<IRegionSettingsRepository, RegionSettingsRepository>();
        services.AddTransient<ITariffRepository, TariffRepository>();
        services.AddTransient<IAppointmentRepository, AppointmentRepository>();
        services.AddTransient<IAnalyticsRepository, AnalyticsRepository>();
        // The HTTP clients are built once, as singleton instances that share the same server base
        // address.
        services.AddSingleton<IServerChallengeClient>(new HttpChallengeClient(ServerUrl));
        // The server public key is decoded from Base64 each time a LicenseManager is resolved.
        services.AddTransient(sp => new LicenseManager(
            sp.GetRequiredService<ILicenseRepository>(),
            sp.GetRequiredService<IEd25519Verifier>(),
            sp.GetRequiredService<IMachineIdProvider>(),
            sp.GetRequiredService<IServerChallengeClient>(),
            Convert.FromBase64String(ServerPublicKeyBase64)));
        services.AddSingleton<IPurchaseClient>(new HttpPurchaseClient(ServerUrl));
        // The client version sent to purchasing is the assembly version cut to three parts, for
        // example "1.4.2", or "0" when the assembly has no version.
        services.AddTransient(sp => new PurchaseService(
            sp.GetRequiredService<IPurchaseClient>(),
            sp.GetRequiredService<IMachineIdProvider>(),
            sp.GetRequiredService<LicenseManager>(),
            sp.GetRequiredService<IRegionSettingsRepository>(),
            typeof(AppHost).Assembly.GetName().Version?.ToString(3) ?? "0"));
        services.AddTransient<ClientsViewModel>();
        services.AddTransient<TemplatesViewModel>();
        services.AddTransient<DocumentsViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<TariffsViewModel>();
        services.AddTransient<LicenseViewModel>();
        services.AddSingleton<IBugReportClient>(new HttpBugReportClient(ServerUrl));
        services.AddSingleton<IAiTemplateClient>(new HttpAiTemplateClient(ServerUrl));
        services.AddTransient<AiTemplateViewModel>();
        services.AddTransient<HelpViewModel>();
        services.AddTransient<SettingsPageViewModel>();
        services.AddTransient<CalendarViewModel>();
        services.AddTransient<ScannerViewModel>();
        services.AddTransient<DashboardViewModel>();
        // One main window, so one shell view model, subscribed to the store for the whole run.
        services.AddSingleton<MainViewModel>();
        // A singleton, so every view model sees and changes the same current page.
        services.AddSingleton<NavigationStore>();
        return new AppHost(services.BuildServiceProvider());
    }

    /// <summary>
    /// Disposing the provider also disposes the disposable services it created.
    /// </summary>
    public void Dispose() => Services.Dispose();
}
