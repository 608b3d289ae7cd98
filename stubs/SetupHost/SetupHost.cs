// A stand-in for the MAUI platform, which cannot run on this machine: it starts the app as a
// platform head does, runs its UI thread, and shows the page as text instead of rendering it.
namespace ZenvoVio.StreamDeck.Setup.Host;

using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;
using ZenvoVio.StreamDeck.Setup.App;

public sealed class SetupHost
{
    private readonly TextWriter _output;
    private readonly UiThread _uiThread = new();

    /// <summary>
    /// Puts the stand-in services in place of the platform's, then, on the UI thread, creates the
    /// app, its window and page as a platform head does, which sends Appearing, and sizes the page.
    /// </summary>
    public SetupHost(TextWriter output, string package, string cache, double width = 1000)
    {
        _output = output;
        Launcher = new PlatformLauncher(output);
        // A platform's own assembly sets these; from outside, reflection is the only way in.
        SetPlatformService(typeof(FileSystem), "SetCurrent", new FolderFileSystem(package, cache));
        SetPlatformService(typeof(Microsoft.Maui.ApplicationModel.Launcher), "SetDefault", Launcher);
        SetPlatformService(typeof(SemanticScreenReader), "SetDefault", new PrintingScreenReader(output));
        Step(() =>
        {
            var app = MauiProgram.CreateMauiApp();
            var context = new MauiContext(new HostServices(app.Services, PrintedAlerts.For(output)));
            var window = (Window)app.Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(context));
            // The window's handler comes first: the page's then subscribes the window to alerts.
            window.Handler = new PlainWindowHandler(context);
            Page = (ContentPage)window.Page!;
            Page.Handler = new PlainPageHandler(context);
            Resize(width);
        });
    }

    public ContentPage Page { get; private set; } = null!;

    public PlatformLauncher Launcher { get; }

    /// <summary>
    /// A button's number or text taps it; "width N" resizes the page.
    /// </summary>
    public void Run(string command)
    {
        var typed = command.Trim();
        var buttons = Page.GetVisualTreeDescendants().OfType<Button>().ToList();
        var tapped = int.TryParse(typed, out var number) && number >= 1 && number <= buttons.Count
            ? buttons[number - 1]
            : buttons.FirstOrDefault(b => string.Equals(b.Text, typed, StringComparison.OrdinalIgnoreCase));
        if (typed.Split(' ', StringSplitOptions.RemoveEmptyEntries) is ["width", var text] && double.TryParse(text, out var width))
            Step(() => Resize(width));
        else if (tapped is IButtonController button)
            Step(button.SendClicked);
        else
            _output.WriteLine($"Unknown command: {command}. Type a button's number or text, or width N.");
    }

    /// <summary>
    /// The page's labels and buttons in page order, and how the hero stands.
    /// </summary>
    public string Screen()
    {
        var screen = new StringWriter();
        var number = 0;
        foreach (var element in Page.GetVisualTreeDescendants())
        {
            if (element is Label label) screen.WriteLine($"    {label.Text.ReplaceLineEndings(" ")}");
            if (element is Button button) screen.WriteLine($"[{++number}] {button.Text}{(button.IsEnabled ? "" : " (disabled)")}");
        }
        // The deck preview is the element with a description; its parent is the hero's second cell.
        var preview = (View)Page.GetVisualTreeDescendants().OfType<Border>().Single(b => SemanticProperties.GetDescription(b) is not null).Parent;
        screen.WriteLine($"Hero: {(Grid.GetRow(preview) == 1 ? "stacked" : "side by side")} at {Page.Width} wide");
        return screen.ToString();
    }

    private void Resize(double width)
    {
        var page = (IView)Page;
        page.Measure(width, 800);
        page.Arrange(new Rect(0, 0, width, 800));
    }

    /// <summary>
    /// Runs the action on the UI thread, then until the page's activity indicator has stopped
    /// and nothing more is queued.
    /// </summary>
    private void Step(Action action)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(_uiThread);
        try
        {
            action();
            _uiThread.RunUntil(() => !Page.GetVisualTreeDescendants().OfType<ActivityIndicator>().Single().IsRunning);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    private static void SetPlatformService(Type type, string setter, object service) =>
        type.GetMethod(setter, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [service]);

    /// <summary>
    /// The UI thread's queue, the synchronization context that brings each await back to the
    /// thread that runs the page.
    /// </summary>
    private sealed class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _queue = [];

        public override void Post(SendOrPostCallback callback, object? state) => _queue.Add(() => callback(state));

        public void RunUntil(Func<bool> done)
        {
            while (!done() || _queue.Count > 0)
            {
                if (!_queue.TryTake(out var next, TimeSpan.FromSeconds(30)))
                    throw new TimeoutException("The page did not finish its step.");
                next();
            }
        }
    }

    /// <summary>
    /// Handlers with no platform view: they give the window and the page a MauiContext, as a
    /// platform's do.
    /// </summary>
    private sealed class PlainWindowHandler : ElementHandler<IWindow, object>
    {
        public PlainWindowHandler(IMauiContext context) : base(new PropertyMapper<IWindow>()) => SetMauiContext(context);

        protected override object CreatePlatformElement() => new();
    }

    private sealed class PlainPageHandler : ViewHandler<IView, object>
    {
        public PlainPageHandler(IMauiContext context) : base(new PropertyMapper<IView>()) => SetMauiContext(context);

        protected override object CreatePlatformView() => new();
    }

    /// <summary>
    /// The app's services, and the alert a platform registers under its keyed service.
    /// </summary>
    private sealed class HostServices(IServiceProvider services, Func<Page, AlertArguments, Task<bool>> alert)
        : IServiceProvider, IKeyedServiceProvider
    {
        private const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";

        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            Equals(serviceKey, AlertKey) ? alert : ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType} under {serviceKey}.");
    }
}
