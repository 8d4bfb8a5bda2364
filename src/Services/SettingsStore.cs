/*
 * Reads and writes AppSettings as JSON at one path. Both load and save pass the mail settings
 * through EmailCredentialProtection, and the plain authorization code is never serialized.
 */
using System.Text.Json;
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

/// <summary>Loads and saves the settings JSON; the mail authorization code is only stored protected.</summary>
public sealed class SettingsStore(string filePath)
{
    public string FilePath { get; } = filePath;

    public AppSettings Load()
    {
        // A missing file or a JSON null gives default settings; malformed JSON throws to the
        // caller.
        var settings = File.Exists(FilePath)
            ? JsonSerializer.Deserialize(File.ReadAllText(FilePath), GachaOpsJsonContext.Default.AppSettings) ?? new AppSettings()
            : new AppSettings();
        return settings with { QqEmail = EmailCredentialProtection.Load(settings.QqEmail) };
    }

    public void Save(AppSettings settings)
    {
        var stored = settings with { QqEmail = EmailCredentialProtection.PrepareForSave(settings.QqEmail) };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(stored, GachaOpsJsonContext.Indented.AppSettings));
    }
}
