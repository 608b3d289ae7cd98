namespace ZenvoVio.StreamDeck.Setup.App.WinUI;

using Microsoft.Maui;
using Microsoft.Maui.Hosting;

/// <summary>
/// The Windows head, an unpackaged WinUI application.
/// </summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
