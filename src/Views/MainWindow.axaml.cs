/*
 * Shows a certificate picker that stays locked behind a license check. When the window opens, it
 * loads the settings, runs a one-time legacy import on Windows and restores the shortcuts. It then
 * checks the license online, or falls back to an offline grace period, and shows either the main
 * panel or the activation panel. The certificate list comes from the platform service and is
 * narrowed twice: first to the issuers the license service allows, then to the search terms. Long
 * actions go through RunBusyAsync, which drops overlapping requests and shows failures in
 * whichever panel is visible. One shared settings object is changed in place and saved after each
 * change.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using GestorCertificados.Models;
using GestorCertificados.Services;

namespace GestorCertificados.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A license last confirmed online within this span still counts when the service cannot be
    /// reached, as long as its expiry is still in the future. For example, a license validated 5
    /// days ago and valid until next month passes, while one validated 8 days ago fails.
    /// </summary>
    private static readonly TimeSpan OfflineLicenseGrace = TimeSpan.FromDays(7);

    private readonly AppSettingsStore _settingsStore = new();
    private readonly LicenseApiClient _licenseApiClient = new();
    private readonly ICertificatePlatformService _platformService;
    private readonly AppUpdateService _appUpdateService;
    /// <summary>
    /// The search-filtered subset of _allCertificates, bound to CertificateList and rebuilt by
    /// ApplyCertificateFilter.
    /// </summary>
    private readonly ObservableCollection<CertificateIdentity> _visibleCertificates = [];
    private readonly ObservableCollection<ShortcutItem> _shortcuts = [];
    /// <summary>
    /// The certificates that passed the issuer filter, replaced as a whole on each refresh.
    /// </summary>
    private IReadOnlyList<CertificateIdentity> _allCertificates = [];
    /// <summary>
    /// Replaced once on open, then changed in place; each change is followed by a save.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// Set by CheckForUpdatesAsync and null when there is no update or the check failed;
    /// InstallUpdate_Click does nothing while it is null.
    /// </summary>
    private AppRelease? _availableRelease;
    /// <summary>
    /// True while a RunBusyAsync action runs; ActivateLicense_Click and RunBusyAsync return early
    /// while it is set.
    /// </summary>
    private bool _isWorking;

    public MainWindow()
    {
        InitializeComponent();
        _platformService = CertificatePlatformServiceFactory.Create();
        _appUpdateService = new AppUpdateService(_licenseApiClient);
        PlatformText.Text = $"Aplicación para Windows y macOS · Ejecutándose en {_platformService.PlatformName}";
        CertificateList.ItemsSource = _visibleCertificates;
        ShortcutList.ItemsSource = _shortcuts;
        // The startup work is asynchronous and a constructor cannot await, so it runs in the
        // Opened handler.
        Opened += MainWindow_Opened;
    }

    /// <summary>
    /// Any failure during startup, including loading the settings, leaves the user on the
    /// activation panel with a message instead of escaping this async void handler.
    /// </summary>
    private async void MainWindow_Opened(object? sender, EventArgs e)
    {
        try
        {
            _settings = await _settingsStore.LoadAsync();
            // The import runs before ReplaceShortcuts so that imported shortcuts appear at once.
            await ImportLegacyWindowsSettingsAsync();
            ReplaceShortcuts(_settings.Shortcuts);

            if (await HasUsableLicenseAsync())
            {
                ShowMainPanel();
                await RefreshCertificatesAsync();
                await CheckForUpdatesAsync();
                return;
            }

            ShowActivationPanel("Introduce una licencia válida para continuar.");
        }
        catch (Exception exception)
        {
            ShowActivationPanel(ActionableMessage(exception));
        }
    }

    /// <summary>
    /// Returns false when no key is stored. Otherwise it shows the key in the activation box and
    /// asks the service about it. Network failures and timeouts fall back to the offline grace
    /// rule; any other exception reaches the catch in MainWindow_Opened.
    /// </summary>
    private async Task<bool> HasUsableLicenseAsync()
    {
        if (string.IsNullOrWhiteSpace(_settings.LicenseKey))
        {
            return false;
        }

        LicenseKeyTextBox.Text = _settings.LicenseKey;
        try
        {
            // A key marked as pending from the legacy import is activated for this installation
            // rather than just validated.
            var status = _settings.LegacyLicensePendingActivation
                ? await _licenseApiClient.ActivateAsync(_settings.LicenseKey, _settings.InstallationId)
                : await _licenseApiClient.ValidateAsync(_settings.LicenseKey, _settings.InstallationId);
            // An inactive result leaves the stored key and the timestamps unchanged.
            if (!status.Active)
            {
                return false;
            }

            _settings.LegacyLicensePendingActivation = false;
            _settings.LastLicenseValidationAt = DateTimeOffset.UtcNow;
            _settings.LicenseValidUntil = status.ValidUntil;
            await _settingsStore.SaveAsync(_settings);
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // All three conditions must hold, so a stored license with no expiry date never passes
            // offline.
            return _settings.LastLicenseValidationAt is { } checkedAt &&
                DateTimeOffset.UtcNow - checkedAt <= OfflineLicenseGrace &&
                _settings.LicenseValidUntil is { } validUntil &&
                validUntil > DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// The completion flag is set and saved even on other systems or when nothing was read, so the
    /// import is attempted only once.
    /// </summary>
    private async Task ImportLegacyWindowsSettingsAsync()
    {
        if (_settings.LegacyImportCompleted)
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            var legacySettings = new LegacyWindowsSettingsImporter().Read();
            if (legacySettings is not null)
            {
                LegacyWindowsSettingsImporter.Merge(_settings, legacySettings);
            }
        }

        _settings.LegacyImportCompleted = true;
        await _settingsStore.SaveAsync(_settings);
    }

    private async void ActivateLicense_Click(object? sender, RoutedEventArgs e)
    {
        if (_isWorking)
        {
            return;
        }

        var licenseKey = LicenseKeyTextBox.Text?.Trim() ?? string.Empty;
        if (licenseKey.Length == 0)
        {
            SetActivationStatus("Introduce tu clave de licencia.");
            return;
        }

        var activated = false;
        // RunBusyAsync catches errors and returns nothing, so success is reported through the
        // captured activated flag.
        await RunBusyAsync(async () =>
        {
            SetActivationStatus("Comprobando la licencia...");
            var status = await _licenseApiClient.ActivateAsync(licenseKey, _settings.InstallationId);
            if (!status.Active)
            {
                SetActivationStatus(status.Reason ?? "La licencia no es válida para este equipo.");
                return;
            }

            // The key is stored only after the service reports it active.
            _settings.LicenseKey = licenseKey;
            _settings.LastLicenseValidationAt = DateTimeOffset.UtcNow;
            _settings.LicenseValidUntil = status.ValidUntil;
            await _settingsStore.SaveAsync(_settings);
            ShowMainPanel();
            activated = true;
        });

        // The refresh and the update check run after RunBusyAsync has cleared _isWorking. Inside
        // it, the nested RunBusyAsync in RefreshCertificatesAsync would return without doing
        // anything.
        if (activated)
        {
            await RefreshCertificatesAsync();
            await CheckForUpdatesAsync();
        }
    }

    /// <summary>
    /// Any failure hides the update panel without telling the user, because an update check is
    /// optional.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            _availableRelease = await _appUpdateService.CheckAsync();
            UpdatePanel.IsVisible = _availableRelease is not null;
            if (_availableRelease is not null)
            {
                UpdateText.Text = $"Versión {_availableRelease.Version}. Se conservarán tu licencia y tus accesos directos.";
            }
        }
        catch (Exception)
        {
            _availableRelease = null;
            UpdatePanel.IsVisible = false;
        }
    }

    private async void InstallUpdate_Click(object? sender, RoutedEventArgs e)
    {
        if (_availableRelease is null)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Disabled while downloading; the finally block in RunBusyAsync enables it again if
            // the download or launch throws.
            InstallUpdateButton.IsEnabled = false;
            SetMainStatus($"Descargando la versión {_availableRelease.Version}...");
            var installer = await _appUpdateService.DownloadAsync(_availableRelease);
            SetMainStatus("Abriendo el instalador verificado...");
            AppUpdateService.LaunchInstaller(installer);
            // The application shuts down after the installer starts, but only under a classic
            // desktop lifetime.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
        });
    }

    private async void RefreshCertificates_Click(object? sender, RoutedEventArgs e)
    {
        await RefreshCertificatesAsync();
    }

    /// <summary>
    /// Loads the allowed issuers first, then the local identities, and keeps only the identities
    /// whose IssuerSearchText contains at least one allowed issuer, ignoring case. An empty issuer
    /// list keeps nothing, because Any is false on an empty list, and the status message then
    /// reports that no issuers are configured.
    /// </summary>
    private async Task RefreshCertificatesAsync()
    {
        await RunBusyAsync(async () =>
        {
            SetMainStatus("Buscando certificados con clave privada...");
            IReadOnlyList<string> allowedIssuers = await LoadAllowedIssuersAsync();
            var certificates = await _platformService.LoadIdentitiesAsync();
            _allCertificates = certificates
                .Where(identity => allowedIssuers.Any(issuer =>
                    identity.IssuerSearchText.Contains(issuer, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            // Applying the filter again keeps the current search text in effect across refreshes.
            ApplyCertificateFilter();
            SetMainStatus(allowedIssuers.Count == 0
                ? "El servicio no tiene emisores de certificados configurados."
                : _allCertificates.Count == 0
                    ? "No se encontraron certificados vigentes con clave privada."
                    : "Selecciona un certificado para continuar.");
        });
    }

    /// <summary>
    /// Trims the issuers, drops blanks and removes duplicates without regard to case; for example,
    /// " Root CA ", "root ca" and "" become "Root CA". The result is cached in the settings. When
    /// the service is unreachable, the cached list is used only if it is not empty; otherwise the
    /// exception reaches RunBusyAsync and is shown.
    /// </summary>
    private async Task<IReadOnlyList<string>> LoadAllowedIssuersAsync()
    {
        try
        {
            var issuers = (await _licenseApiClient.GetCertificateIssuersAsync())
                .Select(issuer => issuer.Trim())
                .Where(issuer => issuer.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _settings.CertificateIssuers = issuers;
            await _settingsStore.SaveAsync(_settings);
            return issuers;
        }
        catch (Exception exception) when ((exception is HttpRequestException or TaskCanceledException) &&
            _settings.CertificateIssuers.Count > 0)
        {
            return _settings.CertificateIssuers;
        }
    }

    private void SearchTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        ApplyCertificateFilter();
    }

    /// <summary>
    /// Splits the search text on spaces, and a certificate must contain every term, using
    /// culture-aware comparison that ignores case. For example, "madrid firma" needs both words.
    /// Empty text gives no terms, so All is true and every certificate is shown.
    /// </summary>
    private void ApplyCertificateFilter()
    {
        var terms = (SearchTextBox.Text ?? string.Empty)
            .Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var filtered = _allCertificates.Where(identity => terms.All(term =>
            identity.SearchText.Contains(term, StringComparison.CurrentCultureIgnoreCase)));

        _visibleCertificates.Clear();
        foreach (var certificate in filtered)
        {
            _visibleCertificates.Add(certificate);
        }

        CertificateCountText.Text = $"{_visibleCertificates.Count} de {_allCertificates.Count} certificados";
        // Rebuilding the list can change the selection, so the apply button state is worked out
        // again here.
        ApplyButton.IsEnabled = !_isWorking && CertificateList.SelectedItem is CertificateIdentity;
    }

    private void CertificateList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        ApplyButton.IsEnabled = !_isWorking && CertificateList.SelectedItem is CertificateIdentity;
        if (CertificateList.SelectedItem is CertificateIdentity selected)
        {
            SetMainStatus($"Seleccionado: {selected.DisplayName}");
        }
    }

    private async void ApplyCertificate_Click(object? sender, RoutedEventArgs e)
    {
        await ApplyAndOpenAsync(null);
    }

    private async void Shortcut_Click(object? sender, RoutedEventArgs e)
    {
        // A shortcut button carries its address in Tag, and only absolute http or https addresses
        // are opened.
        if (sender is Button { Tag: string url } && TryCreateWebUri(url, out var destination))
        {
            await ApplyAndOpenAsync(destination);
            return;
        }

        SetMainStatus("Este acceso directo no tiene una dirección web válida.");
    }

    /// <summary>
    /// Apply passes a null destination, while a shortcut passes its address. The selected
    /// certificate is read before the busy block starts.
    /// </summary>
    private async Task ApplyAndOpenAsync(Uri? destination)
    {
        if (CertificateList.SelectedItem is not CertificateIdentity selected)
        {
            SetMainStatus("Selecciona un certificado antes de continuar.");
            return;
        }

        await RunBusyAsync(async () =>
        {
            SetMainStatus("Aplicando la selección y abriendo Chrome...");
            await _platformService.ApplyAndOpenChromeAsync(selected, destination);
            SetMainStatus($"Chrome está usando el certificado de {selected.DisplayName}.");
        });
    }

    private async void ManageShortcuts_Click(object? sender, RoutedEventArgs e)
    {
        // The editor gets copies, so cancelling it leaves the current shortcuts untouched. A null
        // result means the editor was cancelled.
        var editor = new ShortcutEditorWindow(_shortcuts.Select(item => item.Copy()).ToList());
        var updatedShortcuts = await editor.ShowDialog<IReadOnlyList<ShortcutItem>?>(this);
        if (updatedShortcuts is null)
        {
            return;
        }

        // The result is copied again so that the settings share no instances with the editor. The
        // settings keep every entry, while ReplaceShortcuts shows only the valid ones.
        _settings.Shortcuts = updatedShortcuts.Select(item => item.Copy()).ToList();
        ReplaceShortcuts(_settings.Shortcuts);
        await _settingsStore.SaveAsync(_settings);
    }

    private void ShowLicensePanel_Click(object? sender, RoutedEventArgs e)
    {
        LicenseKeyTextBox.Text = _settings.LicenseKey;
        ShowActivationPanel("Puedes introducir otra licencia para sustituir la actual.");
        // Shown after ShowActivationPanel, because that method hides it.
        BackToAppButton.IsVisible = true;
    }

    private void BackToApp_Click(object? sender, RoutedEventArgs e)
    {
        ShowMainPanel();
    }

    private void ShowMainPanel()
    {
        ActivationPanel.IsVisible = false;
        MainPanel.IsVisible = true;
        BackToAppButton.IsVisible = false;
        LicenseButton.IsVisible = true;
        // Shows the expiry in local time, for example "Licencia hasta 3 mar 2026" under a Spanish
        // culture.
        LicenseButton.Content = _settings.LicenseValidUntil is { } validUntil
            ? $"Licencia hasta {validUntil.LocalDateTime:d MMM yyyy}"
            : "Licencia activa";
    }

    private void ShowActivationPanel(string message)
    {
        MainPanel.IsVisible = false;
        ActivationPanel.IsVisible = true;
        BackToAppButton.IsVisible = false;
        LicenseButton.IsVisible = false;
        SetActivationStatus(message);
    }

    private void ReplaceShortcuts(IEnumerable<ShortcutItem> shortcuts)
    {
        _shortcuts.Clear();
        // Only entries that have a label and an http or https address are listed.
        foreach (var shortcut in shortcuts.Where(item => !string.IsNullOrWhiteSpace(item.Label) && TryCreateWebUri(item.Url, out _)))
        {
            _shortcuts.Add(shortcut);
        }
    }

    /// <summary>
    /// A call made while another action runs is dropped, not queued. Exceptions never leave this
    /// method; they become a status message instead.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        if (_isWorking)
        {
            return;
        }

        _isWorking = true;
        ActivateButton.IsEnabled = false;
        ApplyButton.IsEnabled = false;
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            // The message goes to the panel visible at the moment of failure; an activation error
            // raised before ShowMainPanel therefore appears on the activation panel.
            if (MainPanel.IsVisible)
            {
                SetMainStatus(ActionableMessage(exception));
            }
            else
            {
                SetActivationStatus(ActionableMessage(exception));
            }
        }
        finally
        {
            _isWorking = false;
            ActivateButton.IsEnabled = true;
            // Apply is enabled again only when a certificate is still selected.
            ApplyButton.IsEnabled = CertificateList.SelectedItem is CertificateIdentity;
            InstallUpdateButton.IsEnabled = true;
        }
    }

    private void SetMainStatus(string message)
    {
        MainStatusText.Text = message;
    }

    private void SetActivationStatus(string message)
    {
        ActivationStatusText.Text = message;
        ActivationStatusText.IsVisible = true;
    }

    /// <summary>
    /// Accepts only absolute http or https addresses, so relative paths or other schemes are
    /// rejected. On failure, uri is set to null even though it is declared non-null.
    /// </summary>
    private static bool TryCreateWebUri(string value, out Uri uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out uri!) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            return true;
        }

        uri = null!;
        return false;
    }

    /// <summary>
    /// Network errors and timeouts get fixed Spanish messages; any other exception shows its own
    /// Message text.
    /// </summary>
    private static string ActionableMessage(Exception exception)
    {
        return exception switch
        {
            HttpRequestException => "No se pudo contactar con el servicio de licencias. Comprueba la conexión e inténtalo de nuevo.",
            TaskCanceledException => "La operación tardó demasiado. Inténtalo de nuevo.",
            _ => exception.Message,
        };
    }
}
