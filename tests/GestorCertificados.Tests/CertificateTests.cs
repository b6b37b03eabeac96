using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GestorCertificados.Models;
using GestorCertificados.Services;
using GestorCertificados.Views;
using static GestorCertificados.Tests.TestHarness;

namespace GestorCertificados.Tests;

public sealed class CertificateTests
{
    private const string PolicyKey = @"Software\Policies\Google\Chrome\AutoSelectCertificateForUrls";

    [AvaloniaFact]
    public async Task List_ShowsValidCertificatesWithKeyFromAllowedIssuers_AndSearchNarrowsThem()
    {
        var window = await OpenWithCertificatesAsync();
        var list = Find<ListBox>(window, "CertificateList");
        var count = Find<TextBlock>(window, "CertificateCountText");

        // Of the five certificates, only the two that are unexpired, hold a private key and come
        // from AC Pruebas are listed, Ana before Luis although Luis was added first, and the total
        // is 2, not 5.
        Assert.Equal(["Ana Pérez", "Luis Gómez"], list.Items.Cast<CertificateIdentity>().Select(item => item.DisplayName));
        Assert.Equal("2 de 2 certificados", count.Text);
        Assert.Equal("Selecciona un certificado para continuar.", Find<TextBlock>(window, "MainStatusText").Text);

        // "beta" matches Luis Gómez through O=Beta, so the search ignores case.
        Find<TextBox>(window, "SearchTextBox").Text = "beta";
        await WaitUntilAsync(() => count.Text == "1 de 2 certificados");
        Assert.Equal("Luis Gómez", list.Items.Cast<CertificateIdentity>().Single().DisplayName);
    }

    [AvaloniaFact]
    public async Task Use_WritesTheRuleForTheSelectedCertificateAndOpensChrome()
    {
        var window = await OpenWithCertificatesAsync();
        var status = Find<TextBlock>(window, "MainStatusText");
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME")!;
        // The chrome.exe copied from the test output into this folder writes each launch's
        // arguments to chrome.log, one line per launch, as the final assertion reads them.
        var chromeFolder = Directory.CreateDirectory(Path.Combine(data, "Google", "Chrome", "Application")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "chrome.exe"), Path.Combine(chromeFolder, "chrome.exe"));
        var chromeLog = Path.Combine(chromeFolder, "chrome.log");
        var otherRule = """{"pattern":"https://otra.example","filter":{}}""";
        // Rule 1 targets another site and rule 2 already uses "*", so applying must overwrite rule
        // 2 in place and leave rule 1 alone, keeping two rules.
        WriteRegistry(new() { [PolicyKey] = new() { ["1"] = otherRule, ["2"] = """{"pattern":"*","filter":{}}""" } });
        await WaitUntilAsync(() => Buttons(window).Any(button => button.Classes.Contains("shortcut")));
        var shortcut = Buttons(window).Single(button => button.Classes.Contains("shortcut"));

        // With nothing selected, the shortcut only shows a prompt and launches nothing, so no line
        // reaches the log.
        Click(shortcut);
        Assert.Equal("Selecciona un certificado antes de continuar.", status.Text);

        var list = Find<ListBox>(window, "CertificateList");
        list.SelectedItem = list.Items.Cast<CertificateIdentity>().First();
        // Applying writes the rule and opens Chrome with --new-window, and the shortcut later
        // opens its URL the same way, giving the two log lines.
        Click(Find<Button>(window, "ApplyButton"));
        await WaitUntilAsync(() => status.Text == "Chrome está usando el certificado de Ana Pérez.");
        Click(shortcut);
        await WaitUntilAsync(() => File.Exists(chromeLog) && File.ReadAllLines(chromeLog).Length == 2);

        var values = ReadRegistry()[PolicyKey];
        Assert.Equal(["1", "2"], values.Keys.Order());
        Assert.Equal(otherRule, values["1"]);
        using var rule = JsonDocument.Parse(values["2"]);
        Assert.Equal("*", rule.RootElement.GetProperty("pattern").GetString());
        Assert.Equal("Ana Pérez", rule.RootElement.GetProperty("filter").GetProperty("SUBJECT").GetProperty("CN").GetString());
        Assert.Equal("AC Pruebas", rule.RootElement.GetProperty("filter").GetProperty("ISSUER").GetProperty("CN").GetString());
        Assert.Equal(["--new-window", $"--new-window {AppSettings.DefaultShortcutUrl}"], File.ReadAllLines(chromeLog));
    }

    [Fact]
    public async Task AllowedIssuers_ComeFromTheService()
    {
        var issuers = Path.GetTempFileName();
        File.WriteAllLines(issuers, ["AC Pruebas", "Otra AC"]);
        // The pair --IssuersFile path sets the stub service's IssuersFile setting, which it serves
        // as one issuer per trimmed, non-blank line.
        await using var service = CreateService("--IssuersFile", issuers);
        await service.StartAsync(TestContext.Current.CancellationToken);
        UseNewHome(UrlOf(service));

        Assert.Equal(["AC Pruebas", "Otra AC"], await new LicenseApiClient().GetCertificateIssuersAsync());
    }

    [Fact]
    public void PolicyRulesAndNames_AreReadAsChromeExpects()
    {
        var principal = DistinguishedNameParser.ToPrincipal(
            new X500DistinguishedName("CN=Ana, OU=Ventas, OU=Norte, O=Acme, C=ES"));
        // The repeated OU keeps Ventas, C is not mapped, and with no L the locality is null.
        Assert.Equal(new CertificatePrincipal("Ana", "Acme", "Ventas", null), principal);

        var identity = new CertificateIdentity("id", principal, new CertificatePrincipal(null, "AC", null, null), DateTimeOffset.UtcNow);
        // A created rule reads back as "*", while text that is not JSON and an object without
        // pattern both give null.
        Assert.Equal("*", ChromePolicyRule.ReadPattern(ChromePolicyRule.Create(identity)));
        Assert.Null(ChromePolicyRule.ReadPattern("no es json"));
        Assert.Null(ChromePolicyRule.ReadPattern("""{"filter":{}}"""));
    }

    // Two usable certificates, and one each that is expired, has no private key or comes from another issuer.
    private static async Task<MainWindow> OpenWithCertificatesAsync()
    {
        UseNewHome(UnreachableServiceUrl());
        await SeedLicensedSettingsAsync(settings => settings.CertificateIssuers = ["AC Pruebas"]);
        using var allowed = CreateAuthority("CN=AC Pruebas, O=FNMT");
        using var other = CreateAuthority("CN=Otra AC");
        using var noKey = CreatePersonal(allowed, "CN=Sin Clave", 300);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // The store is emptied first so only the five certificates below are present.
        store.RemoveRange(store.Certificates);
        // The last entry is loaded from RawData, which holds only the public certificate, so it
        // has no private key.
        store.AddRange(
        [
            CreatePersonal(allowed, "CN=Luis Gómez, O=Beta", 300),
            CreatePersonal(allowed, "CN=Ana Pérez, O=Acme, L=Madrid", 300),
            CreatePersonal(allowed, "CN=Caducado, O=Beta", -1),
            CreatePersonal(other, "CN=Otro Emisor, O=Beta", 300),
            X509CertificateLoader.LoadCertificate(noKey.RawData)
        ]);
        return await OpenMainWindowAsync();
    }

    private static X509Certificate2 CreateAuthority(string name)
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256);
        // CertificateRequest.Create accepts an issuer only if it carries a CA basic-constraints
        // extension.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddYears(2));
    }

    private static X509Certificate2 CreatePersonal(X509Certificate2 authority, string subject, int validForDays)
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        // Validity runs from a year ago to validForDays from now, so -1 gives an expired
        // certificate; the end must fall within the authority's two years, or Create throws.
        using var certificate = request.Create(
            authority,
            DateTimeOffset.UtcNow.AddYears(-1),
            DateTimeOffset.UtcNow.AddDays(validForDays),
            RandomNumberGenerator.GetBytes(8));
        // The signed certificate carries only the public key, and CopyWithPrivateKey attaches the
        // generated key.
        return certificate.CopyWithPrivateKey(key);
    }

    private static string RegistryPath => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "WindowsRegistry", "HKEY_CURRENT_USER.json");

    private static void WriteRegistry(Dictionary<string, Dictionary<string, string>> keys)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RegistryPath)!);
        File.WriteAllText(RegistryPath, JsonSerializer.Serialize(keys));
    }

    private static Dictionary<string, Dictionary<string, string>> ReadRegistry()
    {
        return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(RegistryPath))!;
    }
}
