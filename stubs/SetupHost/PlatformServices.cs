// Stand-ins for what a MAUI platform, the browser and Elgato Stream Deck give the app on Windows or
// macOS, none of which runs on this machine: the app package and cache folders, the launcher, the
// screen reader and alerts. Each prints what the real one would show.
namespace ZenvoVio.StreamDeck.Setup.Host;

using System.IO.Compression;
using System.Text.Json;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Storage;

/// <summary>
/// The app package is a folder, and the cache a folder of the host's. Files open off the UI
/// thread, as a platform's package storage does.
/// </summary>
public sealed class FolderFileSystem(string package, string cache) : IFileSystem
{
    public string CacheDirectory { get; } = Directory.CreateDirectory(cache).FullName;

    public string AppDataDirectory => throw new NotSupportedException();

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.Run<Stream>(() => File.OpenRead(Path.Combine(package, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) => throw new NotSupportedException();
}

/// <summary>
/// Web addresses go to the browser and streamdeck:// and plugin files to Elgato Stream Deck.
/// <see cref="StreamDeckInstalled"/> set to false answers as a machine without Stream Deck.
/// </summary>
public sealed class PlatformLauncher(TextWriter output) : ILauncher
{
    public bool StreamDeckInstalled { get; set; } = true;

    public Task<bool> OpenAsync(Uri uri)
    {
        if (uri.Scheme is "http" or "https")
        {
            output.WriteLine($"Browser opens {uri}");
            return Task.FromResult(true);
        }
        if (uri.Scheme != "streamdeck" || !StreamDeckInstalled) return Task.FromResult(false);
        output.WriteLine("Stream Deck opens.");
        return Task.FromResult(true);
    }

    /// <summary>
    /// Stream Deck owns .streamDeckPlugin files: it reads the plugin's manifest from the archive and
    /// asks the user to confirm the installation. A file it cannot read answers false.
    /// </summary>
    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        if (!StreamDeckInstalled) return Task.FromResult(false);
        try
        {
            using var archive = ZipFile.OpenRead(request.File!.FullPath);
            var entry = archive.Entries.Single(e => e.FullName.EndsWith(".sdPlugin/manifest.json", StringComparison.Ordinal));
            using var stream = entry.Open();
            using var manifest = JsonDocument.Parse(stream);
            var root = manifest.RootElement;
            output.WriteLine(
                $"Stream Deck asks to install \"{root.GetProperty("Name").GetString()}\" {root.GetProperty("Version").GetString()} " +
                $"with {root.GetProperty("Actions").GetArrayLength()} actions from {request.File.FullPath}");
            return Task.FromResult(true);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or JsonException or KeyNotFoundException)
        {
            output.WriteLine($"Stream Deck cannot read {request.File?.FullPath} as a plugin.");
            return Task.FromResult(false);
        }
    }

    public Task<bool> CanOpenAsync(Uri uri) => throw new NotSupportedException();

    public Task<bool> TryOpenAsync(Uri uri) => throw new NotSupportedException();
}

public sealed class PrintingScreenReader(TextWriter output) : ISemanticScreenReader
{
    public void Announce(string text) => output.WriteLine($"Screen reader: {text}");
}

public static class PrintedAlerts
{
    /// <summary>
    /// Prints the alert and answers as a press of its one button, the cancel button.
    /// </summary>
    public static Func<Page, AlertArguments, Task<bool>> For(TextWriter output) => (_, alert) =>
    {
        output.WriteLine($"Alert: {alert.Title}: {alert.Message} [{alert.Cancel}]");
        return Task.FromResult(false);
    };
}
