/*
 * Guides the user through installing a plugin bundled inside the app package, then pairing it with
 * a workspace. On first appearance the page reads the bundled release metadata, fills in the
 * version and requirement labels, and enables the install button. Every button built by
 * ActionButton routes its click through RunAsync. RunAsync lets only one step run at a time,
 * disables all registered buttons, shows the spinner and status, and turns failures into
 * user-facing messages. InstallAsync depends on the release loaded in OnAppearing. ArrangeHero
 * switches the hero area between side-by-side and stacked layouts as the page width changes.
 */
namespace ZenvoVio.StreamDeck.Setup.App;

using Microsoft.Maui.Accessibility;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using ZenvoVio.StreamDeck.Setup.Core;

public sealed class SetupPage : ContentPage
{
    /// <summary>
    /// Shared palette. Muted is also the neutral status color in SetStatus, and Line is the default
    /// button border and divider color.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb("#F5F3FF");
    private static readonly Color Muted = Color.FromArgb("#B3B8CC");
    private static readonly Color Violet = Color.FromArgb("#8B5CF6");
    private static readonly Color Line = Color.FromArgb("#35334D");
    /// <summary>
    /// Every button made by ActionButton is registered here, so RunAsync can disable all of them
    /// while a step runs and re-enable them afterwards.
    /// </summary>
    private readonly List<Button> _buttons = [];
    /// <summary>
    /// These placeholder texts stay visible until OnAppearing loads the release metadata, and
    /// remain if that load fails.
    /// </summary>
    private readonly Label _releaseLabel = Words("Checking the bundled release…", 13, Muted);
    private readonly Label _requirementsLabel = Words("Elgato Stream Deck is required. Your existing keys and profiles stay in Stream Deck.", 13, Muted);
    private readonly Label _status = Words("Getting setup ready…", 14, Ink);
    private readonly Label _installStatus = Words("The plugin is included with this installer.", 13, Muted);
    private readonly ActivityIndicator _activity = new() { Color = Violet, WidthRequest = 20, HeightRequest = 20 };
    private readonly Grid _hero = new() { ColumnSpacing = 40, RowSpacing = 24 };
    private readonly View _heroCopy;
    private readonly View _deckPreview;
    private readonly Button _installButton;
    /// <summary>
    /// Stays null until the bundled metadata is read successfully. While it is null, InstallAsync
    /// throws and RunAsync keeps the install button disabled.
    /// </summary>
    private PluginRelease? _release;
    /// <summary>
    /// Guards the one-time metadata read, because OnAppearing runs again each time the page is
    /// shown.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True while RunAsync is running an action; clicks during that time are dropped, not queued.
    /// </summary>
    private bool _busy;

    public SetupPage()
    {
        Title = "Stream Deck Setup";
        BackgroundColor = Color.FromArgb("#090D1B");
        Padding = 0;
        var brand = new HorizontalStackLayout
        {
            Spacing = 12,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Image { Source = "deck_brand.png", WidthRequest = 40, HeightRequest = 40, Aspect = Aspect.AspectFit },
                Words("ZENVOVIO", 15, Ink, true)
            },
        };
        var header = new Grid
        {
            Padding = new Thickness(0, 0, 0, 24),
            ColumnDefinitions = Columns("*,Auto"),
        };
        header.Add(brand);
        var headerTitle = Words("STREAM DECK SETUP", 11, Muted, true);
        headerTitle.VerticalOptions = LayoutOptions.Center;
        header.Add(headerTitle, 1, 0);

        _heroCopy = new VerticalStackLayout
        {
            Spacing = 14,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                Words("YOUR STREAM. AT YOUR FINGERTIPS.", 11, Color.FromArgb("#C4B5FD"), true),
                Words("Big moments.\nOne button.", 46, Ink, true),
                Words("Bring ZenvoVio to your Stream Deck. Go live, mix your radio show, save a clip — and keep your focus on the moment.", 16, Muted),
                _releaseLabel,
            },
        };
        // The copy and the preview are both added without a cell, so they share cell 0,0 until the
        // first SizeChanged calls ArrangeHero to place the preview.
        _deckPreview = CreateDeckPreview();
        _hero.Add(_heroCopy);
        _hero.Add(_deckPreview);

        // Only the finally block in RunAsync enables this button, and only once _release is set.
        _installButton = ActionButton("Install ZenvoVio", InstallAsync, true);
        _installButton.IsEnabled = false;
        var steps = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                Step("01", "Start with Elgato Stream Deck", _requirementsLabel,
                    ActionButton("Get Stream Deck ↗", () => OpenWebAsync("https://www.elgato.com/downloads")),
                    ActionButton("Open Stream Deck", () => HostLauncher.OpenHostAsync())),
                Step("02", "Add your ZenvoVio keys", _installStatus,
                    _installButton),
                Step("03", "Pair your workspace", Words("In Stream Deck, add Run Automation or one of the Radio actions. Select it, enter your workspace URL in its settings and choose Connect. Approve the code in your browser. Your other ZenvoVio actions will use the same connection.", 14, Muted),
                    ActionButton("Open ZenvoVio ↗", () => OpenWebAsync("https://workspace.example/login"))),
            },
        };

        var status = new Grid
        {
            ColumnDefinitions = Columns("Auto,*"),
            ColumnSpacing = 10,
            Margin = new Thickness(0, 20, 0, 0),
            Children = { _activity, _status },
        };
        _status.VerticalOptions = LayoutOptions.Center;
        // The Children initializer leaves both views in column 0, so the status label is moved
        // beside the spinner's Auto column.
        Grid.SetColumn(_status, 1);
        SemanticProperties.SetHint(_status, "Setup progress and errors");
        var footer = Words("Made for the Elgato Stream Deck app on Mac and Windows. Stream Deck Mobile works through the desktop app too.", 12, Muted);
        footer.Margin = new Thickness(0, 24, 0, 0);

        var content = new VerticalStackLayout
        {
            Spacing = 0,
            Padding = new Thickness(32, 28, 32, 32),
            MaximumWidthRequest = 1120,
            HorizontalOptions = LayoutOptions.Fill,
            Children =
            {
                header,
                new BoxView { HeightRequest = 1, Color = Line, Margin = new(0, 0, 0, 30) },
                _hero,
                new VerticalStackLayout
                {
                    Spacing = 6,
                    Margin = new Thickness(0, 34, 0, 18),
                    Children =
                    {
                        Words("Make it yours in three steps.", 25, Ink, true),
                        Words("Install once. Pair securely in your browser. Start creating.", 14, Muted),
                    },
                },
                steps,
                status,
                footer,
            },
        };
        Content = new ScrollView { Content = content };
        // Re-run on every resize, so the hero changes layout whenever the width crosses 900.
        SizeChanged += (_, _) => ArrangeHero();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The flag is set before the await, so a second appearance during loading does not start
        // another read.
        if (_loaded) return;
        _loaded = true;
        await RunAsync(async () =>
        {
            // The stream is disposed when the lambda ends, after ReadReleaseAsync has consumed it.
            await using var metadata = await FileSystem.Current.OpenAppPackageFileAsync(BundledPluginInstaller.ReleaseFileName);
            _release = await BundledPluginInstaller.ReadReleaseAsync(metadata);
            // Shows, for example, "VERSION 2.1.0 · 15 ACTIONS · KEYS + DIALS" for a release with
            // that version and action count.
            _releaseLabel.Text = $"VERSION {_release.Version}  ·  {_release.ActionCount} ACTIONS  ·  KEYS + DIALS";
            _requirementsLabel.Text = $"Install Elgato Stream Deck {_release.MinimumStreamDeckVersion} or later, then open it. Your existing keys and profiles stay in Stream Deck.";
            _installStatus.Text = "The plugin is ready. Stream Deck will ask you to confirm installation. You can use this button again to repair or update it.";
            SetStatus("Ready when you are. Start with step 1.");
        }, "Checking the bundled release…");
    }

    private async Task InstallAsync()
    {
        if (_release is null) throw new InvalidOperationException("This setup download is incomplete. Download a fresh copy from ZenvoVio.");
        // The archive name comes from the release metadata, so this call needs the metadata read
        // first.
        await using var archive = await FileSystem.Current.OpenAppPackageFileAsync(_release.Archive);
        // The cache folder is keyed by release version, so each version is prepared under its own
        // path, and the returned path goes to the host.
        var pluginPath = await BundledPluginInstaller.PrepareAsync(
            _release,
            archive,
            Path.Combine(FileSystem.Current.CacheDirectory, "StreamDeck", _release.Version));
        await HostLauncher.OpenHostAsync(pluginPath);
        // Runs only if the host opened without throwing. The new button text tells the user that
        // another click repairs or reinstalls.
        _installStatus.Text = "Sent to Stream Deck. Finish its installation confirmation, then find ZenvoVio in the action list. Ready for step 3.";
        _installButton.Text = "Install again / repair";
        SetStatus("Plugin opened in Stream Deck. Confirm installation there to continue.", success: true);
    }

    /// <summary>
    /// Wraps a user action with busy state, progress UI and error handling. The working text is
    /// shown while the action runs.
    /// </summary>
    private async Task RunAsync(Func<Task> action, string working)
    {
        // A re-entrant call returns at once, without running the action or changing the status.
        if (_busy) return;
        _busy = true;
        foreach (var button in _buttons) button.IsEnabled = false;
        _activity.IsRunning = true;
        _activity.IsVisible = true;
        SetStatus(working);
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is InvalidDataException or FileNotFoundException or InvalidOperationException)
        {
            var message = ex switch
            {
                InvalidDataException => "The bundled plugin could not be verified. Download a fresh copy of setup from ZenvoVio.",
                FileNotFoundException => "This setup download is incomplete. Download a fresh copy from ZenvoVio.",
                _ => ex.Message,
            };
            SetStatus(message, true);
            await DisplayAlertAsync("Couldn’t complete setup", message, "OK");
        }
        catch
        {
            const string message = "That step could not be completed. Make sure Stream Deck is installed and open, then try again. If it continues, download a fresh copy of setup.";
            SetStatus(message, true);
            await DisplayAlertAsync("Couldn’t complete setup", message, "OK");
        }
        finally
        {
            _busy = false;
            _activity.IsRunning = false;
            _activity.IsVisible = false;
            // Every other button is re-enabled. The install button returns only when _release
            // exists, so a failed metadata read leaves it disabled.
            foreach (var button in _buttons)
                button.IsEnabled = button != _installButton || _release is not null;
        }
    }

    /// <summary>
    /// Error wins over success when both are passed. The text is also announced so screen-reader
    /// users hear progress and failures.
    /// </summary>
    private void SetStatus(string text, bool error = false, bool success = false)
    {
        _status.Text = text;
        _status.TextColor = error ? Color.FromArgb("#FDA4AF") : success ? Color.FromArgb("#86EFAC") : Muted;
        SemanticScreenReader.Default.Announce(text);
    }

    /// <summary>
    /// Builds a styled button, registers it in _buttons, and runs its action through RunAsync.
    /// Primary is used only for the install button, which gets the gradient and the "Preparing"
    /// working text.
    /// </summary>
    private Button ActionButton(string title, Func<Task> action, bool primary = false)
    {
        var button = new Button
        {
            Text = title,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = Ink,
            MinimumHeightRequest = 48,
            CornerRadius = 12,
            Padding = new(18, 12),
            BorderWidth = 1,
            BorderColor = primary ? Color.FromArgb("#A78BFA") : Line,
            Background = primary ? Gradient("#7C3AED", "#BE185D") : new SolidColorBrush(Color.FromArgb("#202438")),
            HorizontalOptions = LayoutOptions.Start,
        };
        // The gradient background would ignore the rounded corners, so the button is clipped to a
        // rounded rectangle rebuilt from the current Width and Height on each resize.
        if (primary)
            button.SizeChanged += (_, _) => button.Clip = new Microsoft.Maui.Controls.Shapes.RoundRectangleGeometry(new CornerRadius(12), new Rect(0, 0, button.Width, button.Height));
        // The opacity states give visible feedback for presses and for the disabled state that
        // RunAsync applies during a step. Focus gets a lighter, thicker border.
        VisualStateManager.SetVisualStateGroups(button, new VisualStateGroupList
        {
            new VisualStateGroup
            {
                Name = "CommonStates",
                States =
                {
                    new VisualState { Name = "Normal", Setters = { new Setter { Property = VisualElement.OpacityProperty, Value = 1d } } },
                    new VisualState { Name = "Pressed", Setters = { new Setter { Property = VisualElement.OpacityProperty, Value = .75 } } },
                    new VisualState { Name = "Disabled", Setters = { new Setter { Property = VisualElement.OpacityProperty, Value = .45 } } },
                    new VisualState
                    {
                        Name = "Focused",
                        Setters =
                        {
                            new Setter { Property = Button.BorderColorProperty, Value = Color.FromArgb("#E9D5FF") },
                            new Setter { Property = Button.BorderWidthProperty, Value = 2d },
                        },
                    },
                },
            },
        });
        button.Clicked += async (_, _) =>
        {
            await RunAsync(async () =>
            {
                await action();
                // Delegate equality compares target and method, so this matches the install
                // button's action, which sets its own success status. Other actions get the
                // generic message, and only when they did not throw.
                if (action != InstallAsync) SetStatus("Opened. Return here whenever you are ready for the next step.");
            }, primary ? "Preparing your plugin…" : "Opening…");
        };
        _buttons.Add(button);
        return button;
    }

    /// <summary>
    /// Builds one numbered step card: a badge, a title, a description label, and a wrapping row of
    /// buttons.
    /// </summary>
    private static View Step(string number, string title, Label description, params Button[] buttons)
    {
        var copy = new VerticalStackLayout
        {
            Spacing = 8,
            Children = { Words(title, 18, Ink, true), description },
        };
        // The negative left margin cancels the 4-unit margin on each button, so the first button
        // lines up with the text above it.
        var actions = new FlexLayout { Wrap = FlexWrap.Wrap, Margin = new(-4, 4, 0, 0) };
        foreach (var button in buttons)
        {
            button.Margin = new Thickness(4);
            actions.Add(button);
        }
        copy.Add(actions);

        var grid = new Grid
        {
            Padding = 20,
            ColumnDefinitions = Columns("48,*"),
            ColumnSpacing = 16,
        };
        var numberLabel = Words(number, 13, Color.FromArgb("#DDD6FE"), true);
        numberLabel.HorizontalTextAlignment = TextAlignment.Center;
        numberLabel.VerticalTextAlignment = TextAlignment.Center;
        grid.Add(new Border
        {
            Background = Gradient("#393053", "#211D36"),
            Stroke = new SolidColorBrush(Color.FromArgb("#554575")),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            HeightRequest = 44,
            WidthRequest = 44,
            VerticalOptions = LayoutOptions.Start,
            Content = numberLabel,
        });
        grid.Add(copy, 1, 0);

        return new Border
        {
            Background = Gradient("#1B2033", "#121626"),
            Stroke = new SolidColorBrush(Line),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 },
            Content = grid,
        };
    }

    /// <summary>
    /// Lays out 15 action images as a 5×3 key grid inside a shadowed frame. Each image file is
    /// named deck_ plus the action name.
    /// </summary>
    private static View CreateDeckPreview()
    {
        string[] actions =
        [
            "go_live", "panic", "stream_status", "health", "viewers",
            "bandwidth", "clip", "instant_replay", "play_clip", "chat",
            "latest_alert", "start_game", "play_sound", "smart_lights", "printer",
        ];
        var grid = new Grid
        {
            Padding = 18,
            ColumnSpacing = 8,
            RowSpacing = 8,
        };
        for (var column = 0; column < 5; column++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (var row = 0; row < 3; row++) grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        // The column is index % 5 and the row is index / 5; for example, index 7,
        // "instant_replay", lands at column 2, row 1.
        for (var index = 0; index < actions.Length; index++)
        {
            grid.Add(new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 7 },
                Stroke = new SolidColorBrush(Color.FromArgb("#4D3A6F")),
                BackgroundColor = Color.FromArgb("#090B14"),
                Padding = 2,
                Content = new Image { Source = $"deck_{actions[index]}.png", Aspect = Aspect.AspectFit },
            }, index % 5, index / 5);
        }

        var deck = new Border
        {
            Background = Gradient("#333148", "#10121E"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 22 },
            Stroke = new SolidColorBrush(Color.FromArgb("#5B526E")),
            Shadow = new Shadow
            {
                Brush = new SolidColorBrush(Color.FromArgb("#6D28D9")),
                Radius = 32,
                Opacity = .22f,
                Offset = new Point(0, 10),
            },
            Content = grid,
            HeightRequest = 252,
            MaximumWidthRequest = 430,
        };
        SemanticProperties.SetDescription(deck, "Preview of 15 ZenvoVio actions on a Stream Deck. Go live, panic, viewers, clips, chat and more.");

        var label = Words("YOUR CONTROL ROOM. ONE DECK.", 10, Muted, true);
        label.HorizontalTextAlignment = TextAlignment.Center;
        return new VerticalStackLayout
        {
            Spacing = 12,
            VerticalOptions = LayoutOptions.Center,
            Children = { deck, label },
        };
    }

    /// <summary>
    /// Rebuilds the hero grid's definitions from scratch on each call. The copy is never moved and
    /// stays at 0,0, while the preview goes to column 1 at 900 or wider, and to row 1 below that.
    /// </summary>
    private void ArrangeHero()
    {
        _hero.ColumnDefinitions.Clear();
        _hero.RowDefinitions.Clear();
        if (Width >= 900)
        {
            _hero.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _hero.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _hero.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(_deckPreview, 1);
            Grid.SetRow(_deckPreview, 0);
        }
        else
        {
            _hero.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _hero.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            _hero.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(_deckPreview, 0);
            Grid.SetRow(_deckPreview, 1);
        }
    }

    /// <summary>
    /// Parses a comma list such as "*,Auto" into Star and Auto columns, or "48,*" into a 48-unit
    /// absolute column and a Star column. Only "*", "Auto" and plain numbers are accepted; any
    /// other token makes double.Parse throw.
    /// </summary>
    private static ColumnDefinitionCollection Columns(string widths)
    {
        var columns = new ColumnDefinitionCollection();
        foreach (var width in widths.Split(','))
            columns.Add(new ColumnDefinition(width == "*" ? GridLength.Star : width == "Auto" ? GridLength.Auto : new GridLength(double.Parse(width, System.Globalization.CultureInfo.InvariantCulture))));
        return columns;
    }

    /// <summary>
    /// Creates a word-wrapping label with a fixed line height; every text element on the page is
    /// built this way.
    /// </summary>
    private static Label Words(string text, double size, Color color, bool bold = false)
        => new() { Text = text, FontSize = size, TextColor = color, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, LineBreakMode = LineBreakMode.WordWrap, LineHeight = 1.15 };

    /// <summary>
    /// Creates a two-stop gradient running diagonally from the top-left corner to the bottom-right
    /// corner.
    /// </summary>
    private static LinearGradientBrush Gradient(string from, string to)
        => new() { StartPoint = new(0, 0), EndPoint = new(1, 1), GradientStops = [new GradientStop(Color.FromArgb(from), 0), new GradientStop(Color.FromArgb(to), 1)] };

    private static async Task OpenWebAsync(string url)
    {
        // A false result from the launcher becomes an InvalidOperationException, so RunAsync shows
        // this text in its status and alert.
        if (!await Launcher.Default.OpenAsync(new Uri(url))) throw new InvalidOperationException("Your browser could not be opened. Try opening the website from your browser.");
    }
}
