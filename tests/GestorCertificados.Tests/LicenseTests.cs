/*
 * Headless tests of the licence flow at startup and in the activation panel. They run either
 * against the stub licence service, which refuses every key, or against an unreachable service
 * address. They check which panel shows, what status text appears, and that a refused or unchecked
 * key never replaces the stored one.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GestorCertificados.Services;
using Microsoft.AspNetCore.Builder;
using static GestorCertificados.Tests.TestHarness;

namespace GestorCertificados.Tests;

public sealed class LicenseTests
{
    [AvaloniaFact]
    public async Task Start_WithoutLicence_ShowsActivationPanelAndPlatform()
    {
        UseNewHome(UnreachableServiceUrl());

        var window = await OpenMainWindowAsync();

        Assert.True(Find<Grid>(window, "ActivationPanel").IsVisible);
        Assert.False(Find<Grid>(window, "MainPanel").IsVisible);
        Assert.Equal("Introduce una licencia válida para continuar.", Find<TextBlock>(window, "ActivationStatusText").Text);
        // The label ends with Windows whatever the host, matching the factory, which always
        // returns the Windows service.
        Assert.EndsWith("Ejecutándose en Windows", Find<TextBlock>(window, "PlatformText").Text);
    }

    [AvaloniaFact]
    public async Task Activate_ShowsTheServiceAnswerAndSavesNoLicence()
    {
        await using var service = CreateService();
        await service.StartAsync();
        UseNewHome(UrlOf(service));
        var window = await OpenMainWindowAsync();
        var status = Find<TextBlock>(window, "ActivationStatusText");

        Click(Find<Button>(window, "ActivateButton"));
        // An empty key is rejected at once, without waiting for the service.
        Assert.Equal("Introduce tu clave de licencia.", status.Text);

        // The stub refuses any key, so its refusal reason is shown as the status.
        Find<TextBox>(window, "LicenseKeyTextBox").Text = "  ABCD-1234  ";
        Click(Find<Button>(window, "ActivateButton"));
        await WaitUntilAsync(() => status.Text == RefusalReason);

        Assert.True(Find<Grid>(window, "ActivationPanel").IsVisible);
        // A refused activation leaves no licence key in the saved settings.
        Assert.Null((await new AppSettingsStore().LoadAsync()).LicenseKey);
    }

    [AvaloniaTheory]
    [InlineData(false, "/licenses/validate")]
    [InlineData(true, "/licenses/activate")]
    public async Task Start_SendsTheStoredKeyToTheService_AndItsRefusalLeadsToActivation(bool legacyPending, string expectedPath)
    {
        var requests = new List<string>();
        await using var service = CreateService();
        // This middleware records each request path, and the lock guards the list against
        // concurrent requests.
        service.Use(async (context, next) =>
        {
            lock (requests)
            {
                requests.Add(context.Request.Path);
            }

            await next();
        });
        await service.StartAsync();
        UseNewHome(UrlOf(service));
        await SeedLicensedSettingsAsync(settings => settings.LegacyLicensePendingActivation = legacyPending);

        var window = await OpenMainWindowAsync();

        Assert.True(Find<Grid>(window, "ActivationPanel").IsVisible);
        // Exactly one call is made: validate for a normal stored key, or activate for a legacy key
        // still pending activation.
        Assert.Equal([expectedPath], requests);
        // After the refusal, the stored key is offered for editing.
        Assert.Equal("CLAVE-DE-PRUEBA", Find<TextBox>(window, "LicenseKeyTextBox").Text);
    }

    [AvaloniaTheory]
    [InlineData(1, 30, true)]
    [InlineData(8, 30, false)]
    [InlineData(1, -1, false)]
    public async Task Start_WithServiceUnreachable_AllowsSevenDaysOfGrace(int validatedDaysAgo, int validForDays, bool opensApplication)
    {
        // With the service unreachable, a check 1 day ago and 30 days left opens the app; a check
        // 8 days ago, or a licence that ended yesterday, does not.
        UseNewHome(UnreachableServiceUrl());
        await SeedLicensedSettingsAsync(settings =>
        {
            settings.LastLicenseValidationAt = DateTimeOffset.UtcNow.AddDays(-validatedDaysAgo);
            settings.LicenseValidUntil = DateTimeOffset.UtcNow.AddDays(validForDays);
        });

        var window = await OpenMainWindowAsync();

        Assert.Equal(opensApplication, Find<Grid>(window, "MainPanel").IsVisible);
        Assert.Equal(!opensApplication, Find<Grid>(window, "ActivationPanel").IsVisible);
    }

    [AvaloniaFact]
    public async Task LicencePanel_OffersAnotherKeyAndGoesBack()
    {
        UseNewHome(UnreachableServiceUrl());
        await SeedLicensedSettingsAsync();
        var window = await OpenMainWindowAsync();
        var licenseButton = Find<Button>(window, "LicenseButton");
        Assert.StartsWith("Licencia hasta", licenseButton.Content as string);

        Click(licenseButton);
        Assert.True(Find<Grid>(window, "ActivationPanel").IsVisible);
        Assert.Equal("CLAVE-DE-PRUEBA", Find<TextBox>(window, "LicenseKeyTextBox").Text);

        Find<TextBox>(window, "LicenseKeyTextBox").Text = "OTRA-CLAVE";
        // A new key that cannot be checked keeps the old licence: the saved key stays
        // CLAVE-DE-PRUEBA and the user can go back to the app.
        Click(Find<Button>(window, "ActivateButton"));
        var status = Find<TextBlock>(window, "ActivationStatusText");
        await WaitUntilAsync(() => status.Text!.StartsWith("No se pudo contactar con el servicio de licencias."));
        Assert.Equal("CLAVE-DE-PRUEBA", (await new AppSettingsStore().LoadAsync()).LicenseKey);

        Click(Find<Button>(window, "BackToAppButton"));
        Assert.True(Find<Grid>(window, "MainPanel").IsVisible);
        Assert.False(Find<Grid>(window, "ActivationPanel").IsVisible);
    }
}
