/*
 * Sets up a headless Avalonia host for the tests, plus helpers that give each test its own
 * settings folders, point the program at an in-process licence service or at a closed port, seed a
 * licensed settings file, and drive the main window. A test usually creates and starts a service,
 * then passes UrlOf to UseNewHome before it builds any program service. After that it opens the
 * window and polls with WaitUntilAsync. The environment variables are process-wide, so the
 * assembly turns off parallel test runs.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GestorCertificados.Models;
using GestorCertificados.Services;
using GestorCertificados.Views;
using Microsoft.AspNetCore.Builder;

[assembly: AvaloniaTestApplication(typeof(GestorCertificados.Tests.TestHarness))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GestorCertificados.Tests;

public static class TestHarness
{
    public const string RefusalReason = "Este servicio de pruebas no activa ni valida ninguna licencia.";

    /// <summary>
    /// A module initializer runs once, before any test or the Avalonia app builder uses this
    /// assembly.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        // .NET reads HOME once for the current user's certificate store: keep the tests off the real one.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("gestor-home-").FullName);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // The headless platform lets windows render and raise events without a display.
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    // A new ApplicationData and LocalApplicationData for one test; the program talks to serviceUrl.
    public static string UseNewHome(string serviceUrl)
    {
        // On Unix, .NET maps ApplicationData to XDG_CONFIG_HOME and LocalApplicationData to
        // XDG_DATA_HOME. These must be set before the program builds its stores.
        var root = Directory.CreateTempSubdirectory("gestor-test-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable("GESTOR_CERTIFICADOS_API_URL", serviceUrl);
        return root;
    }

    public static string UnreachableServiceUrl()
    {
        // Port 0 lets the OS pick a free port. Stopping the listener leaves nothing on it, so
        // connections to the returned URL are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    public static WebApplication CreateService(params string[] settings)
    {
        // Port 0 picks a free port. Extra settings go in as command-line configuration, for
        // example "--ReleasesFolder", path.
        return LicenseServiceApp.Create(["--urls", "http://127.0.0.1:0", .. settings]);
    }

    public static string UrlOf(WebApplication service)
    {
        // The real port only shows up here once the service has started. The address has no
        // trailing slash, so one is added.
        return service.Urls.First() + "/";
    }

    // A licence validated yesterday: with the service unreachable the program's own offline grace lets it in.
    public static async Task SeedLicensedSettingsAsync(Action<AppSettings>? configure = null)
    {
        var store = new AppSettingsStore();
        var settings = await store.LoadAsync();
        settings.LicenseKey = "CLAVE-DE-PRUEBA";
        settings.LegacyImportCompleted = true;
        // Validated one day ago and valid for 30 more days. configure runs after these values, so
        // a test can override any of them.
        settings.LastLicenseValidationAt = DateTimeOffset.UtcNow.AddDays(-1);
        settings.LicenseValidUntil = DateTimeOffset.UtcNow.AddDays(30);
        configure?.Invoke(settings);
        await store.SaveAsync(settings);
    }

    public static async Task<MainWindow> OpenMainWindowAsync()
    {
        var window = new MainWindow();
        window.Show();
        var activationStatus = Find<TextBlock>(window, "ActivationStatusText");
        var mainStatus = Find<TextBlock>(window, "MainStatusText");
        // Startup work is asynchronous. Wait until the activation panel shows or the status text
        // has moved past both loading messages.
        await WaitUntilAsync(() => activationStatus.IsVisible ||
            mainStatus.Text is not ("Preparando la aplicación..." or "Buscando certificados con clave privada..."));
        return window;
    }

    public static T Find<T>(Window window, string name)
        where T : Control
    {
        return window.FindControl<T>(name) ?? throw new InvalidOperationException($"No existe {name}.");
    }

    public static IEnumerable<Button> Buttons(Window window)
    {
        return window.GetVisualDescendants().OfType<Button>();
    }

    public static void Click(Button button)
    {
        // Raises the routed Click event directly, without simulated pointer input.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls every 20 ms for up to 15 seconds, then throws TimeoutException.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("La condición esperada no se cumplió.");
            }

            await Task.Delay(20);
        }
    }
}
