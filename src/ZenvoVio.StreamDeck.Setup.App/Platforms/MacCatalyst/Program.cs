/*
 * Starts the Mac Catalyst app by handing UIKit the AppDelegate type.
 */
namespace ZenvoVio.StreamDeck.Setup.App;

using UIKit;

public static class Program
{
    private static void Main(string[] args) => UIApplication.Main(args, null, typeof(AppDelegate));
}
