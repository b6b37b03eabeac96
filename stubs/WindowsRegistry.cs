// Stand-in for the Windows registry (Microsoft.Win32.Registry), which .NET offers only on Windows.
// Compiled into the app only off Windows. It holds the current user's keys in one JSON file,
// <ApplicationData>/WindowsRegistry/HKEY_CURRENT_USER.json: key path -> (value name -> string data),
// with only the members the project calls.
using System.Text.Json;

namespace Microsoft.Win32;

internal enum RegistryValueKind
{
    String = 1
}

internal static class Registry
{
    public static RegistryKey CurrentUser { get; } = new(string.Empty);
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _path;

    public RegistryKey(string path)
    {
        _path = path;
    }

    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "WindowsRegistry",
        "HKEY_CURRENT_USER.json");

    public RegistryKey? OpenSubKey(string name)
    {
        var path = Combine(name);
        // Only an exact stored path opens, compared case-sensitively; in the Windows registry,
        // names ignore case and the parents of a created key exist too.
        return Load().ContainsKey(path) ? new RegistryKey(path) : null;
    }

    public RegistryKey CreateSubKey(string name, bool writable)
    {
        var path = Combine(name);
        var keys = Load();
        if (keys.TryAdd(path, []))
        {
            Save(keys);
        }

        return new RegistryKey(path);
    }

    public string[] GetValueNames()
    {
        return Load().TryGetValue(_path, out var values) ? values.Keys.ToArray() : [];
    }

    public object? GetValue(string name)
    {
        return Load().TryGetValue(_path, out var values) ? values.GetValueOrDefault(name) : null;
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        var keys = Load();
        if (!keys.TryGetValue(_path, out var values))
        {
            values = [];
            keys[_path] = values;
        }

        // valueKind is ignored and every value is stored as text, unlike the registry, which keeps
        // the given kind.
        values[name] = Convert.ToString(value) ?? string.Empty;
        Save(keys);
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var keys = Load();
        if (keys.TryGetValue(_path, out var values) && values.Remove(name))
        {
            Save(keys);
        }
        else if (throwOnMissingValue)
        {
            throw new ArgumentException($"No existe el valor {name}.", nameof(name));
        }
    }

    public void Dispose()
    {
    }

    private string Combine(string name)
    {
        return _path.Length == 0 ? name : $@"{_path}\{name}";
    }

    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        return File.Exists(StorePath)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(StorePath)) ?? []
            : [];
    }

    private static void Save(Dictionary<string, Dictionary<string, string>> keys)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(keys, new JsonSerializerOptions { WriteIndented = true }));
    }
}
