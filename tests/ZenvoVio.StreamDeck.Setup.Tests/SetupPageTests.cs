/*
 * Drives the whole setup page through SetupHost. Tests press buttons by their label with Run, then
 * assert on the text from Screen() and on the launcher, browser and alert lines written to the
 * shared StringWriter. Each host starts from the shipped package, or from a temporary package
 * folder for failure cases. Installs land in this instance's own temporary cache.
 */
namespace ZenvoVio.StreamDeck.Setup.Tests;

using ZenvoVio.StreamDeck.Setup.Core;
using ZenvoVio.StreamDeck.Setup.Host;
using static BundledPluginInstallerTests;

/// <summary>
/// The app as it starts itself, on the stand-in host's platform services. Those are process-wide,
/// so these tests share one class and never run in parallel.
/// </summary>
public sealed class SetupPageTests
{
    /// <summary>
    /// These messages are matched word for word against the screen and the alert, so any rewording
    /// in the app must be copied here.
    /// </summary>
    private const string Incomplete = "This setup download is incomplete. Download a fresh copy from ZenvoVio.";
    private const string Unverified = "The bundled plugin could not be verified. Download a fresh copy of setup from ZenvoVio.";
    private readonly StringWriter _output = new();
    private readonly string _cache = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Expected install location: cache, then "StreamDeck", then the release version from the
    /// metadata, then the archive file name.
    /// </summary>
    private string Installed => Path.Combine(_cache, "StreamDeck", Release.Version, BundledPluginInstaller.ArchiveName);

    [Fact]
    public void Loads_the_release_when_it_appears()
    {
        var screen = Start().Screen();

        Assert.Contains($"VERSION {Release.Version}  ·  15 ACTIONS", screen);
        Assert.Contains($"Install Elgato Stream Deck {Release.MinimumStreamDeckVersion} or later", screen);
        // Line appends the newline, so this matches only when the label is not followed by "
        // (disabled)".
        Assert.Contains(Line("[3] Install ZenvoVio"), screen);
        Assert.Contains("Ready when you are. Start with step 1.", screen);
    }

    [Fact]
    public void Install_hands_the_verified_plugin_to_Stream_Deck_and_can_run_again()
    {
        var host = Start();

        host.Run("Install ZenvoVio");
        Assert.Equal(Archive, File.ReadAllBytes(Installed));
        Assert.Contains($"Stream Deck asks to install \"ZenvoVio\" {Release.Version} with 15 actions from {Installed}", _output.ToString());
        var screen = host.Screen();
        Assert.Contains(Line("[3] Install again / repair"), screen);
        Assert.Contains("Plugin opened in Stream Deck. Confirm installation there to continue.", screen);

        // Deleting the installed copy proves the repair run writes the archive again rather than
        // reusing the first file.
        File.Delete(Installed);
        host.Run("Install again / repair");
        Assert.Equal(Archive, File.ReadAllBytes(Installed));
    }

    [Fact]
    public void Web_buttons_open_their_addresses_in_the_browser()
    {
        var host = Start();

        host.Run("Get Stream Deck ↗");
        Assert.Contains("Browser opens https://www.elgato.com/downloads", _output.ToString());
        Assert.Contains("Opened. Return here whenever you are ready for the next step.", host.Screen());
        host.Run("Open ZenvoVio ↗");
        Assert.Contains("Browser opens https://workspace.example/login", _output.ToString());
    }

    [Fact]
    public void Open_Stream_Deck_opens_Stream_Deck()
    {
        Start().Run("Open Stream Deck");

        Assert.Contains("Stream Deck opens.", _output.ToString());
    }

    [Fact]
    public void Hero_stands_side_by_side_from_900_wide_and_stacks_below()
    {
        var host = Start();

        // 900 is the inclusive breakpoint: at 900 the hero sits side by side, and one pixel
        // narrower it stacks.
        host.Run("width 900");
        Assert.Contains("Hero: side by side", host.Screen());
        host.Run("width 899");
        Assert.Contains("Hero: stacked", host.Screen());
    }

    [Theory]
    [InlineData(null, Incomplete)]
    [InlineData("{\"archive\":", Unverified)]
    public void Loading_a_missing_or_invalid_release_reports_it_and_keeps_Install_disabled(string? metadata, string message)
    {
        var package = Directory.CreateTempSubdirectory().FullName;
        // With null, the package folder stays empty and the page reports Incomplete. Truncated
        // JSON instead fails parsing and is reported as Unverified.
        if (metadata is not null) File.WriteAllText(Path.Combine(package, BundledPluginInstaller.ReleaseFileName), metadata);

        var screen = Start(package).Screen();

        Assert.Contains(Line("    " + message), screen);
        Assert.Contains($"Alert: Couldn’t complete setup: {message} [OK]", _output.ToString());
        Assert.Contains(Line("[3] Install ZenvoVio (disabled)"), screen);
        // Step 1 stays available, so the user can still get Stream Deck when the release failed to
        // load.
        Assert.Contains(Line("[1] Get Stream Deck ↗"), screen);
    }

    [Fact]
    public void Install_of_an_archive_that_does_not_match_reports_it_and_leaves_nothing()
    {
        var package = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(package, BundledPluginInstaller.ReleaseFileName), Metadata);
        // Reversing keeps the archive's length, so the size rule passes and only the content check
        // can reject it.
        File.WriteAllBytes(Path.Combine(package, BundledPluginInstaller.ArchiveName), [.. Archive.Reverse()]);
        var host = Start(package);

        host.Run("Install ZenvoVio");

        Assert.Contains(Line("    " + Unverified), host.Screen());
        // Directory.GetFiles throws on a missing folder, so this expects the version folder to
        // exist and to hold no file.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Installed)!));
        Assert.DoesNotContain("Stream Deck asks", _output.ToString());
    }

    [Theory]
    [InlineData("Open Stream Deck", "Stream Deck could not be opened. Make sure Elgato Stream Deck is installed, then try again.")]
    [InlineData("Install ZenvoVio", "The plugin could not be handed to Stream Deck. Make sure Elgato Stream Deck is installed, then choose Install again.")]
    public void Without_Stream_Deck_the_page_shows_HostLaunchers_message(string button, string message)
    {
        var host = Start();
        // Stream Deck is removed only after Start, so the page loads normally and only the launch
        // itself fails.
        host.Launcher.StreamDeckInstalled = false;

        host.Run(button);

        Assert.Contains(Line("    " + message), host.Screen());
        Assert.Contains($"Alert: Couldn’t complete setup: {message} [OK]", _output.ToString());
    }

    /// <summary>
    /// Every host in a test shares this instance's output writer and cache, so output and installed
    /// files build up across restarts within that test.
    /// </summary>
    private SetupHost Start(string? package = null) => new(_output, package ?? Package, _cache);

    private static string Line(string text) => text + Environment.NewLine;
}
