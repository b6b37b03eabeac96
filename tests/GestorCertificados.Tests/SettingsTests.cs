using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using GestorCertificados.Models;
using GestorCertificados.Services;
using GestorCertificados.Views;
using static GestorCertificados.Tests.TestHarness;

namespace GestorCertificados.Tests;

public sealed class SettingsTests
{
    [AvaloniaFact]
    public async Task ShortcutEditor_AddsRemovesValidatesAndSaves()
    {
        UseNewHome(UnreachableServiceUrl());
        await SeedLicensedSettingsAsync();
        var window = await OpenMainWindowAsync();

        var editor = await OpenEditorAsync(window);
        var items = (IList<ShortcutItem>)Find<ItemsControl>(editor, "EditorItems").ItemsSource!;
        var addButton = Find<Button>(editor, "AddButton");
        // Add is clicked until it disables, which happens at 12 shortcuts.
        while (addButton.IsEnabled)
        {
            Click(addButton);
        }

        Assert.Equal(12, items.Count);
        await WaitUntilAsync(() => Buttons(editor).Count(button => button.Tag is ShortcutItem) == 12);
        // Each row's remove button has its ShortcutItem as Tag, and removing one re-enables Add.
        Click(Buttons(editor).First(button => button.Tag == items[0]));
        Assert.Equal(11, items.Count);
        Assert.True(addButton.IsEnabled);

        items[0].Label = "Seguridad Social";
        // An ftp address fails validation, so the editor stays open and shows the message.
        items[0].Url = "ftp://sede.seg-social.gob.es";
        Click(Buttons(editor).Single(button => Equals(button.Content, "Guardar")));
        Assert.Equal("Cada acceso necesita un nombre y una dirección web válida.", Find<TextBlock>(editor, "ValidationText").Text);
        Assert.True(editor.IsVisible);

        items[0].Url = "https://sede.seg-social.gob.es";
        // A URL without a name also blocks saving.
        items[1].Url = "https://sin-nombre.example";
        Click(Buttons(editor).Single(button => Equals(button.Content, "Guardar")));
        Assert.True(editor.IsVisible);

        // Clearing that URL lets the save through, leaving only Seguridad Social, so rows with
        // neither name nor URL are dropped rather than rejected.
        items[1].Url = string.Empty;
        Click(Buttons(editor).Single(button => Equals(button.Content, "Guardar")));
        var shortcutList = Find<ItemsControl>(window, "ShortcutList");
        await WaitUntilAsync(() => shortcutList.Items.Cast<ShortcutItem>().Single().Label == "Seguridad Social");
        Assert.False(editor.IsVisible);
        Assert.Equal("https://sede.seg-social.gob.es", (await new AppSettingsStore().LoadAsync()).Shortcuts.Single().Url);

        editor = await OpenEditorAsync(window);
        ((IList<ShortcutItem>)Find<ItemsControl>(editor, "EditorItems").ItemsSource!).Clear();
        // Cancel discards the cleared list: the main list and the saved file still hold one
        // shortcut.
        Click(Buttons(editor).Single(button => Equals(button.Content, "Cancelar")));
        await WaitUntilAsync(() => !editor.IsVisible);
        // Pending UI jobs run so the main window's list reflects any late update before it is
        // checked.
        Dispatcher.UIThread.RunJobs();
        Assert.Single(shortcutList.Items);
        Assert.Single((await new AppSettingsStore().LoadAsync()).Shortcuts);
    }

    [AvaloniaFact]
    public async Task Settings_PersistAcrossStarts()
    {
        UseNewHome(UnreachableServiceUrl());
        var first = await OpenMainWindowAsync();
        var shortcut = Assert.Single(Find<ItemsControl>(first, "ShortcutList").Items.Cast<ShortcutItem>());
        // A first start with no settings file shows only the default Agencia Tributaria shortcut.
        Assert.Equal(("Agencia Tributaria", AppSettings.DefaultShortcutUrl), (shortcut.Label, shortcut.Url));
        first.Close();

        var store = new AppSettingsStore();
        var saved = await store.LoadAsync();
        // The id created on first load is saved and comes back unchanged on the next load.
        Assert.NotEqual(Guid.Empty, saved.InstallationId);
        saved.Shortcuts.Add(new ShortcutItem { Label = "Seguridad Social", Url = "https://sede.seg-social.gob.es" });
        saved.CertificateIssuers = ["AC FNMT Usuarios"];
        await store.SaveAsync(saved);

        var second = await OpenMainWindowAsync();
        Assert.Equal(2, Find<ItemsControl>(second, "ShortcutList").Items.Count);
        var loaded = await store.LoadAsync();
        Assert.Equal(saved.InstallationId, loaded.InstallationId);
        Assert.Equal(["AC FNMT Usuarios"], loaded.CertificateIssuers);
        // Opening the main window marks the legacy import as done in the saved settings.
        Assert.True(loaded.LegacyImportCompleted);
    }

    [Fact]
    public void LegacySettings_AreReadFromTheRegistryAndMerged()
    {
        var home = UseNewHome(UnreachableServiceUrl());
#pragma warning disable CA1416 // The registry stand-in carries the Windows-only reader here.
        // Before the registry file exists, no key is found and Read returns null.
        Assert.Null(new LegacyWindowsSettingsImporter().Read());
        var registry = Directory.CreateDirectory(Path.Combine(home, "config", "WindowsRegistry")).FullName;
        File.WriteAllText(Path.Combine(registry, "HKEY_CURRENT_USER.json"), JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, string>>
        {
            [@"Software\GestorCertificados"] = new() { ["LicenseKey"] = " CLAVE-ANTIGUA " },
            [@"Software\GestorCertificados\Shortcuts"] = new()
            {
                ["AEAT"] = AppSettings.DefaultShortcutUrl,
                ["DGT"] = "https://sede.dgt.gob.es"
            }
        }));
        var legacy = new LegacyWindowsSettingsImporter().Read()!;
#pragma warning restore CA1416

        var empty = new AppSettings { Shortcuts = [new ShortcutItem { Label = "Agencia Tributaria", Url = AppSettings.DefaultShortcutUrl }] };
        LegacyWindowsSettingsImporter.Merge(empty, legacy);
        Assert.Equal("CLAVE-ANTIGUA", empty.LicenseKey);
        Assert.True(empty.LegacyLicensePendingActivation);
        // AEAT is skipped because its URL equals the default shortcut's, DGT is added, and the
        // legacy key is trimmed and marked pending.
        Assert.Equal(["Agencia Tributaria", "DGT"], empty.Shortcuts.Select(item => item.Label));

        var licensed = new AppSettings { LicenseKey = "CLAVE-ACTUAL" };
        LegacyWindowsSettingsImporter.Merge(licensed, legacy);
        Assert.Equal("CLAVE-ACTUAL", licensed.LicenseKey);
        // An existing key is kept and the pending flag stays unset.
        Assert.False(licensed.LegacyLicensePendingActivation);
    }

    private static async Task<ShortcutEditorWindow> OpenEditorAsync(MainWindow window)
    {
        Click(Buttons(window).Single(button => Equals(button.Content, "Gestionar accesos")));
        // The editor opens as an owned window, so the helper waits until one is visible and
        // returns it.
        await WaitUntilAsync(() => window.OwnedWindows.OfType<ShortcutEditorWindow>().Any(editor => editor.IsVisible));
        return window.OwnedWindows.OfType<ShortcutEditorWindow>().Single(editor => editor.IsVisible);
    }
}
