using System.Text.Json;

namespace WaveSmith.Desktop;

internal sealed record RecentFile(string Path, string Name, DateTime OpenedAt);

/// <summary>
/// Settings and recent files, kept as JSON in the data folder. Calls come from several threads, so
/// every read and write holds one lock.
/// </summary>
internal sealed class AppStore
{
    private const int MaximumRecent = 20;
    private readonly object _gate = new();
    private readonly string _settingsPath;
    private readonly string _recentPath;
    private readonly Dictionary<string, string> _settings;
    private readonly List<RecentFile> _recent;

    public AppStore(string dataDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(DataDir);
        _settingsPath = Path.Combine(DataDir, "settings.json");
        _recentPath = Path.Combine(DataDir, "recent.json");
        _settings = Load<Dictionary<string, string>>(_settingsPath) ?? new();
        _recent = Load<List<RecentFile>>(_recentPath) ?? new();
    }

    public string DataDir { get; }
    public string AutosavePath => Path.Combine(DataDir, "autosave.wav");

    /// <summary>A copy of the stored settings.</summary>
    public Dictionary<string, string> Settings()
    {
        lock (_gate) return new(_settings);
    }

    public void SetSetting(string key, string value)
    {
        lock (_gate)
        {
            _settings[key] = value;
            Save(_settingsPath, _settings);
        }
    }

    /// <summary>Puts the file first in the recent list, once per full path, keeping the newest 20.</summary>
    public void RememberFile(string path)
    {
        var full = Path.GetFullPath(path);
        lock (_gate)
        {
            _recent.RemoveAll(r => string.Equals(r.Path, full, StringComparison.OrdinalIgnoreCase));
            _recent.Insert(0, new RecentFile(full, Path.GetFileName(full), DateTime.UtcNow));
            if (_recent.Count > MaximumRecent) _recent.RemoveRange(MaximumRecent, _recent.Count - MaximumRecent);
            Save(_recentPath, _recent);
        }
    }

    /// <summary>Recent files, newest first.</summary>
    public RecentFile[] Recent()
    {
        lock (_gate) return _recent.ToArray();
    }

    private static T? Load<T>(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;

    private static void Save<T>(string path, T value) => File.WriteAllText(path, JsonSerializer.Serialize(value));
}
