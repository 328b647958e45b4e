/*
 * Keeps the app's preferences in one shared instance that is read from settings.json in the app
 * data folder on first use and written back only when Save is called. Opening at sign-in is not
 * kept in that file: a packaged app asks its StartupTask, and any other run reads or writes a
 * value under the current user's Run registry key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Microsoft.Win32;

namespace Torvorix;

/// <summary>Preferences: bandwidth caps, open-at-sign-in.</summary>
public sealed class Settings
{
    // Open at sign-in.
    private const string StartupTaskId = "TorvorixStartup"; // packaged: the manifest's StartupTask
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run"; // loose runs
    public static Settings Shared { get; } = Load();

    // The tabs of the settings page, as TrayPanel opens them.
    public const int General = 0;
    public const int Features = 1;

    public int UploadLimitKiB { get; set; }
    public int DownloadLimitKiB { get; set; }
    public bool DetailedLogging { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public int RefreshMinutes { get; set; } = 5;
    public bool InstantS3Changes { get; set; }
    public bool SearchWholeDrives { get; set; } = true;
    public string S3EventsDevice { get; set; } = "";
    public Dictionary<string, string[]> S3EventsRegions { get; set; } = new();
    public bool OnboardingComplete { get; set; }

    private static string FilePath => Path.Combine(AppPaths.Data, "settings.json");

    private static Settings Load()
    {
        // A missing file or malformed JSON gives a default instance, and so does a file holding
        // the JSON literal null.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { return new(); }
    }
    /// <summary>
    /// Overwrites the whole file with indented JSON of every public settable property, including
    /// Language.
    /// </summary>
    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
        new JsonSerializerOptions { WriteIndented = true }));

    // The package's StartupTask when packaged; a registry Run entry otherwise.
    public static async Task<bool> OpenAtSignInAsync()
    {
        if (!App.IsPackaged) return OpenAtSignIn;
        var task = await StartupTask.GetAsync(StartupTaskId);
        // A task enabled by policy also counts as open at sign-in.
        return task.State is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
    }

    public static async Task SetOpenAtSignIn(bool on)
    {
        if (!App.IsPackaged) { OpenAtSignIn = on; return; }
        var task = await StartupTask.GetAsync(StartupTaskId);
        // Turning it on goes through an async request, while turning it off is a plain call.
        if (on) await task.RequestEnableAsync(); else task.Disable();
    }

    public static bool OpenAtSignIn
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only whether the value exists matters, not what it holds.
            return key?.GetValue("Torvorix") is not null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // Quoting the path keeps it intact when it contains spaces.
            if (value) key.SetValue("Torvorix", $"\"{Environment.ProcessPath}\" --background");
            else key.DeleteValue("Torvorix", throwOnMissingValue: false);
        }
    }

    public string Language { get; set; } = "";
}
