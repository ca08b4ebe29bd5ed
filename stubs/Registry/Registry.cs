// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey): only the members the
// BL calls, kept in a JSON file at $NORBELIX_REGISTRY (default: the user's application data folder,
// norbeLix/registry.json), as { "HIVE\\key\\path": { "name": "value" } }.
using System.Text.Json;

namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");
}

public sealed class RegistryKey : IDisposable
{
    private static readonly object _fileLock = new();
    private readonly string _path;

    internal RegistryKey(string path) => _path = path;

    private static string StorePath => Environment.GetEnvironmentVariable("NORBELIX_REGISTRY") is { Length: > 0 } path
        ? path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "norbeLix", "registry.json");

    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        if (!File.Exists(StorePath))
            return new(StringComparer.OrdinalIgnoreCase);
        var keys = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(StorePath)) ?? [];
        return new(keys, StringComparer.OrdinalIgnoreCase);
    }

    private string Child(string name) => $@"{_path}\{name.Trim('\\')}";

    public RegistryKey? OpenSubKey(string name)
    {
        lock (_fileLock)
        {
            var path = Child(name);
            return Load().Keys.Any(k => k.Equals(path, StringComparison.OrdinalIgnoreCase) ||
                                        k.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase))
                ? new RegistryKey(path)
                : null;
        }
    }

    public RegistryKey CreateSubKey(string name)
    {
        lock (_fileLock)
        {
            var path = Child(name);
            var keys = Load();
            if (!keys.ContainsKey(path))
            {
                keys[path] = [];
                Save(keys);
            }
            return new RegistryKey(path);
        }
    }

    public string[] GetSubKeyNames()
    {
        lock (_fileLock)
        {
            var prefix = _path + @"\";
            return Load().Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(k => k[prefix.Length..].Split('\\')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    public object? GetValue(string name)
    {
        lock (_fileLock)
        {
            return Load().TryGetValue(_path, out var values) && values.TryGetValue(name, out var value) ? value : null;
        }
    }

    /// <summary>
    /// Each value is saved as its ToString() text, so GetValue returns a string, while Windows
    /// stores an int as a DWORD and returns an int. Writes also go through keys that OpenSubKey
    /// returned, which Windows opens read-only and refuses to write.
    /// </summary>
    public void SetValue(string name, object value)
    {
        lock (_fileLock)
        {
            var keys = Load();
            if (!keys.TryGetValue(_path, out var values))
                keys[_path] = values = [];
            values[name] = value.ToString() ?? "";
            Save(keys);
        }
    }

    private static void Save(Dictionary<string, Dictionary<string, string>> keys)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(StorePath))!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(keys, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// The body is empty, so a disposed key keeps working, unlike Windows, which then throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
    }
}
