/*
 * Drives the launcher window from an Engine built out of the options and the saved settings. The
 * engine's Progress reports are marshalled onto the UI thread and painted by ShowProgress. Once
 * the window is loaded, a run starts on a worker thread and a realm poll runs beside it every 30
 * seconds. Both stop when the shared _closing token is cancelled on close, which is also when the
 * window position is saved.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using RenriDex.Patch;

namespace RenriDex;

/// <summary>The launcher's window: what the engine is doing, PLAY and REPAIR, news and the realm.</summary>
public partial class MainWindow : Window
{
    readonly Options _options;
    readonly Engine _engine;
    /// <summary>Cancelled on close: ends a run that is going and the realm poll.</summary>
    readonly CancellationTokenSource _closing = new();

    public MainWindow(Options options)
    {
        InitializeComponent();
        _options = options;
        _engine = Cli.NewEngine(options, Settings.Load());
        // Progress can be raised from the worker thread that RunAsync uses, so each report is
        // queued onto the dispatcher before it touches any control.
        _engine.Progress += p => Dispatcher.BeginInvoke(() => ShowProgress(p));

        // The saved position is used only when both coordinates were stored; otherwise the
        // window's default startup location stands.
        if (_engine.Settings.WindowLeft is { } left && _engine.Settings.WindowTop is { } top)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A screenshot state paints one fixed display and returns, so neither the engine run nor
        // the realm poll starts; only Ready enables the button.
        if (_options.ScreenshotState is { } state)
        {
            ShowProgress(new Progress { State = state, PlayLive = state == State.Ready, PlayLabel = "PLAY" });
            return;
        }
        // Not awaited: the poll loops alongside the run until the window closes.
        _ = PollRealmAsync(_closing.Token);
        await RunAsync(_options.Repair);
    }

    static string HeadlineOf(State state) => state switch
    {
        State.Checking => "Checking for updates",
        State.Installing => "Installing Tallevel Online",
        State.Updating => "Updating",
        State.Assembling => "Installing the update",
        State.Ready => "Ready to play",
        State.Offline => "Offline",
        State.VerifyFailed => "Your install needs a repair",
        State.Refused => "Update refused",
        State.GameOpen => "The game is running",
        State.NoRoom => "Not enough disk space",
        State.Repairing => "Repairing",
        State.PatcherUpdate => "Updating the launcher",
        State.Error => "Something went wrong",
    };

    void ShowProgress(Progress p)
    {
        Headline.Text = HeadlineOf(p.State);
        LineText.Text = p.Line;
        LineText.Foreground = p.Red ? Brushes.Red : SystemColors.ControlTextBrush;
        ClauseText.Text = p.Clause;
        Bar.Value = p.Fraction;
        PlayButton.Content = p.PlayLabel;
        PlayButton.IsEnabled = p.PlayLive;
        // A missing build is passed as an empty string, which Manifest.Short shows as "?", as
        // RuleTests checks.
        Builds.Text = $"build {Manifest.Short(p.LocalBuild ?? "")}   latest {Manifest.Short(p.LatestBuild ?? "")}";
    }

    async Task RunAsync(bool repair)
    {
        // Kept off during a run so a second run cannot start over it; the finally turns it back on
        // even if the run throws.
        RepairButton.IsEnabled = false;
        try
        {
            // Off the UI thread: hashing and unpacking would otherwise freeze the window.
            await Task.Run(() => _engine.RunAsync(repair, _closing.Token));
        }
        finally { RepairButton.IsEnabled = true; }
        // Read only after the run, since the engine fills News and Remote during it; if the run
        // throws, these lines are skipped.
        NewsList.ItemsSource = _engine.News;
        Tagline.Text = _engine.Remote?.Tagline ?? "";
    }

    async Task PollRealmAsync(CancellationToken ct)
    {
        var url = _options.StatusUrl ?? PatchKeys.StatusUrl;
        while (!ct.IsCancellationRequested)
        {
            // The await resumes on the UI thread, because it captures the dispatcher's context, so
            // RealmText can be set directly.
            var s = await Realm.PollAsync(url, ct);
            RealmText.Text = s.Up ? $"Realm online · {s.Players} players" : "Realm offline";
            // Cancellation during the wait ends the loop quietly instead of faulting the
            // unobserved task.
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    void OnPlay(object sender, RoutedEventArgs e)
    {
        if (!_engine.Play(out var error))
        {
            LineText.Text = error;
            LineText.Foreground = Brushes.Red;
            return;
        }
        // Close raises OnClosing, which stops the poll and saves the settings.
        if (!_engine.Settings.KeepOpenAfterPlay) Close();
    }

    async void OnRepair(object sender, RoutedEventArgs e) => await RunAsync(true);

    void OnWebsite(object sender, RoutedEventArgs e) => Open(PatchKeys.WebsiteUrl);
    void OnHeroes(object sender, RoutedEventArgs e) => Open(PatchKeys.HeroesUrl);
    /// <summary>
    /// Shell execute hands the URL to the system's default handler instead of running it as a
    /// program.
    /// </summary>
    static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    void OnClosing(object? sender, CancelEventArgs e)
    {
        _closing.Cancel();
        _engine.Settings.WindowLeft = Left;
        _engine.Settings.WindowTop = Top;
        _engine.Settings.Save();
    }
}
