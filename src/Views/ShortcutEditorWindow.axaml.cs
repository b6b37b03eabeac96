/*
 * Edits a working copy of a shortcut list, holding at most twelve entries, and returns the kept
 * entries when saved. The incoming items are copied into an observable collection bound to the
 * editor list, so added and removed rows show at once. Each add or remove rechecks whether adding
 * is still allowed. Saving first drops fully blank rows, then stays open while any remaining row
 * lacks a name or an http/https address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GestorCertificados.Models;
using System.Collections.ObjectModel;

namespace GestorCertificados.Views;

public sealed partial class ShortcutEditorWindow : Window
{
    private const int MaximumShortcuts = 12;
    private readonly ObservableCollection<ShortcutItem> _items;

    public ShortcutEditorWindow()
        : this(Array.Empty<ShortcutItem>())
    {
    }

    public ShortcutEditorWindow(IReadOnlyList<ShortcutItem> items)
    {
        InitializeComponent();
        _items = new ObservableCollection<ShortcutItem>(items);
        EditorItems.ItemsSource = _items;
        UpdateAddButton();
    }

    private void AddShortcut_Click(object? sender, RoutedEventArgs e)
    {
        // This repeats the limit that UpdateAddButton enforces through IsEnabled.
        if (_items.Count >= MaximumShortcuts)
        {
            return;
        }

        _items.Add(new ShortcutItem());
        UpdateAddButton();
    }

    private void RemoveShortcut_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ShortcutItem item })
        {
            _items.Remove(item);
            UpdateAddButton();
        }
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // A row with an empty name and a whitespace address is dropped. A row named "Docs" with no
        // address is kept, so it fails the check below.
        var shortcuts = _items
            .Where(item => !string.IsNullOrWhiteSpace(item.Label) || !string.IsNullOrWhiteSpace(item.Url))
            .ToArray();
        if (shortcuts.Any(item => string.IsNullOrWhiteSpace(item.Label) || !IsWebAddress(item.Url)))
        {
            ValidationText.Text = "Cada acceso necesita un nombre y una dirección web válida.";
            return;
        }

        Close(shortcuts);
    }

    private void UpdateAddButton()
    {
        AddButton.IsEnabled = _items.Count < MaximumShortcuts;
    }

    private static bool IsWebAddress(string value)
    {
        // Relative text such as "example.org" is rejected, and so are schemes other than http and
        // https.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
}
