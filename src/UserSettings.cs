/*
 * Keeps the user's tray, startup and update preferences as indented JSON under the local
 * application data folder, and mirrors the sign-in choice into the current user's Run registry
 * key. Load falls back to defaults when the file is missing, holds JSON null or cannot be read.
 * Save writes a side file, swaps it into place, then reapplies the registry entry.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace PrisaVan;

/// <summary>User preferences stored under the logged-in user's profile.</summary>
internal sealed record UserSettings(
    bool KeepRunningInTray = true,
    bool StartMinimized = false,
    bool RunAtSignIn = true,
    bool AutomaticUpdates = true)
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TEKtools", "PrisaVan", "user-settings.json");

    internal static UserSettings Load()
    {
        try
        {
            // A file containing only JSON null deserializes to null, which the ?? also turns into
            // defaults.
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath)) ?? new()
                : new();
        }
        catch (Exception ex)
        {
            FileLogger.Error("User settings could not be read; defaults will be used.", ex);
            return new();
        }
    }

    internal void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Serializing into a separate file first means a failed write never touches SettingsPath
        // itself.
        string temporary = SettingsPath + ".new";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        RuntimeCompat.ReplaceFile(temporary, SettingsPath);
        ApplyWindowsStartup();
    }

    internal void ApplyWindowsStartup()
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run", true)!;
        if (RunAtSignIn)
        {
            key.DeleteValue("PrisaVan", false);
            // Quoting the executable path keeps install folders with spaces intact on the command
            // line.
            key.SetValue("PrisaVan", $"\"{RuntimeCompat.ProcessPath}\" --startup", RegistryValueKind.String);
        }
        else
        {
            key.DeleteValue("PrisaVan", false);
        }
    }
}
