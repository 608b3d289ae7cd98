namespace ZenvoVio.StreamDeck.Setup.App;

using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

/// <summary>
/// The macOS head (Mac Catalyst).
/// </summary>
[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
