namespace ZenvoVio.StreamDeck.Setup.App;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

/// <summary>
/// Hands over to Elgato Stream Deck, the app that loads the plugin: without a path it opens Stream
/// Deck, and with one it opens that plugin file, which Stream Deck owns and asks to install.
/// </summary>
public static class HostLauncher
{
    public static async Task OpenHostAsync(string? pluginPath = null)
    {
        // A false result becomes an InvalidOperationException, so RunAsync shows the message as it
        // stands.
        if (pluginPath is null)
        {
            if (!await Launcher.Default.OpenAsync(new Uri("streamdeck://")))
                throw new InvalidOperationException("Stream Deck could not be opened. Make sure Elgato Stream Deck is installed, then try again.");
        }
        else if (!await Launcher.Default.OpenAsync(new OpenFileRequest("Install ZenvoVio", new ReadOnlyFile(pluginPath))))
        {
            throw new InvalidOperationException("The plugin could not be handed to Stream Deck. Make sure Elgato Stream Deck is installed, then choose Install again.");
        }
    }
}
