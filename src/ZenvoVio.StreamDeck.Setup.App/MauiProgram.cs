namespace ZenvoVio.StreamDeck.Setup.App;

using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;

/// <summary>
/// The start that every platform head calls.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        return builder.Build();
    }
}
