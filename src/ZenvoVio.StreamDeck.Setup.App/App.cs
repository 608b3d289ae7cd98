namespace ZenvoVio.StreamDeck.Setup.App;

using Microsoft.Maui;
using Microsoft.Maui.Controls;

/// <summary>
/// The application: one window holding the setup page.
/// </summary>
public sealed class App : Application
{
    protected override Window CreateWindow(IActivationState? activationState) => new(new SetupPage());
}
