/*
 * The mixer's main window, built in code: the player, capture and output choices, the separation
 * and jam switches, the strip of track rows with their meters, recording, diagnostics and the
 * language. Every control change builds one Route from the controls and hands it to
 * AudioMixer.Configure; failures from Configure and from the audio thread show in one line. The
 * window keeps the theme brushes (light or dark as Windows' app theme says) and the settings file
 * (language, engine and tier) in the local app-data folder that GpuTuning also uses.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Midi;

namespace Separatit;

sealed class MixerWindow : Window
{
    sealed record Settings(string? Language = null, EngineMode Engine = EngineMode.Automatic,
        SeparationTier Tier = SeparationTier.Automatic);

    /// <summary>The local app-data folder that also holds GpuTuning's cache.</summary>
    static readonly string Folder = Path.GetDirectoryName(GpuTuning.CacheFile)!;
    static string SettingsFile => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// Theme brushes as 0xRRGGBB, light then dark. They live in the window's resources, where the
    /// IconButton style's DynamicResource finds Ink.
    /// </summary>
    static readonly (string Key, uint Light, uint Dark)[] Palette =
    [
        ("Background", 0xF3F3F3, 0x202020),
        ("Ink", 0x1B1B1B, 0xF3F3F3),
        ("Secondary", 0x616161, 0xA0A0A0),
        ("Rail", 0xC4C4C4, 0x4D4D4D),
        ("MeterIdle", 0xDDDDDD, 0x383838),
        ("Error", 0xC42B1C, 0xFF99A4),
    ];

    readonly Labels labels = new() { Code = Labels.Preferred() };
    readonly List<Action> translations = [];
    readonly List<Window> followed = [];
    readonly List<MixerTrack> tracks = [];
    readonly PlayerRouting routing = new(Path.Combine(Folder, "player-routes.json"));
    readonly AudioMixer mixer;
    readonly Typing typing;
    readonly DispatcherTimer timer;
    readonly ComboBox player, capture, output, engine, tier, input, channel, midi, instruments, language;
    readonly CheckBox separate, sendToCable, redirect, exclusive, jam, inputOnly, keys, drums;
    readonly VolumeLight playerLight = new() { Width = 10, Height = 10, Margin = new Thickness(8, 0, 2, 0) };
    readonly Button record, editorButton;
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock notice = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock failureText = new() { TextWrapping = TextWrapping.Wrap };
    Settings settings = Load();
    bool lightTheme = LightTheme();
    /// <summary>True while combo boxes are filled or selected from code, so no route is applied.</summary>
    bool quiet = true;
    /// <summary>True while the last applied route renders audio; the row meters follow only then.</summary>
    bool running;
    Route? current;
    Exception? failure;
    string? noticeKey;
    OutputRecording? take;
    VstInstrument? instrument;
    Window? editor;

    public MixerWindow()
    {
        ApplyPalette();
        Themed(this, true);
        Title = "Separatit";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        mixer = new AudioMixer(routing);
        typing = new Typing(mixer.Note, mixer.Midi);

        player = List(() => _ = Apply(), [Choice(0u, "allSounds")], Players);
        // Without per-process capture the player can only be captured from the endpoint it plays
        // into, so there is no "none" to choose.
        capture = List(() => _ = Apply(), ProcessAudio.IsSupported ? [Choice(null, "captureNone")] : [], () => Endpoints(DataFlow.Render));
        output = List(() => _ = Apply(), [Choice(null, "defaultOutput")], () => Endpoints(DataFlow.Render));
        engine = List(EngineChanged, Enum.GetValues<EngineMode>().Select(mode => Choice(mode, "engine." + mode)).ToArray());
        tier = List(EngineChanged, [Choice(SeparationTier.Automatic, "tier.Automatic"),
            .. GpuTuning.Presets.Select(preset => Choice((SeparationTier)preset.Tier, "tierBudget", preset.Tier, preset.Budget))]);
        engine.SelectedItem = Find(engine, settings.Engine);
        tier.SelectedItem = Find(tier, settings.Tier);
        input = List(InputChanged, [Choice(null, "inputNone")], () => Endpoints(DataFlow.Capture));
        channel = List(() => _ = Apply(), [Choice(-1, "channelsStereo")]);
        midi = List(() => _ = Apply(), [Choice(-1, "midiNone")], MidiDevices);
        instruments = List(InstrumentChanged, [Choice(null, "piano")]);
        language = List(LanguageChanged, Labels.Languages.Select(entry => Named(entry.Name, entry.Code)).ToArray());
        language.SelectedItem = Find(language, labels.Code);

        separate = Check("separate", () => _ = Apply());
        sendToCable = Check("sendToCable", () => _ = Apply());
        redirect = Check("redirectPlayer", () => _ = Apply());
        exclusive = Check("exclusiveAudio", () => _ = Apply());
        jam = Check("singJam", () => _ = Apply());
        inputOnly = Check("recordInputOnly", () => _ = Apply());
        keys = Check("computerKeys", KeysChanged);
        drums = Check("drums", DrumsChanged);
        typing.SetDrumKit(false);
        record = Command(() => RecordKey, RecordClicked);
        editorButton = Command(() => "editor", OpenEditor);
        editorButton.IsEnabled = false;
        editorButton.Margin = new Thickness(8, 3, 0, 3);

        var form = new Grid();
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        form.ColumnDefinitions.Add(new ColumnDefinition());
        Field(form, "player", Docked(player, playerLight));
        Field(form, "capture", capture);
        Field(form, "output", output);
        Field(form, null, Wrapped(separate, sendToCable, redirect, exclusive));
        Field(form, "engine", engine);
        Field(form, "tier", tier);
        Field(form, null, Wrapped(jam, inputOnly, keys, drums));
        Field(form, "input", input);
        Field(form, "channel", channel);
        Field(form, "midi", midi);
        Field(form, "instrument", Docked(instruments, editorButton));
        var strip = new StackPanel { Margin = new Thickness(0, 12, 0, 8) };
        for (var row = 0; row <= AudioMixer.Names.Length; row++) strip.Children.Add(Track(row < AudioMixer.Names.Length ? row : null));
        var bar = Wrapped(record, Command(() => "diagnostics", ShowDiagnostics), Caption("language"), language);
        status.SetResourceReference(TextBlock.ForegroundProperty, "Secondary");
        notice.SetResourceReference(TextBlock.ForegroundProperty, "Secondary");
        failureText.SetResourceReference(TextBlock.ForegroundProperty, "Error");
        translations.Add(() => { Notice(noticeKey); Failure(failure); });
        Content = new StackPanel { Margin = new Thickness(16), Children = { form, strip, bar, status, notice, failureText } };

        mixer.Failed += (_, e) => Dispatcher.BeginInvoke(() => { Failure(e); Stopped(); });
        mixer.RecordingInterrupted += ending => Dispatcher.BeginInvoke(() => { _ = FinishTake(ending, true); });
        SystemEvents.UserPreferenceChanged += ThemeChanged;
        PreviewKeyDown += KeyPressed;
        PreviewKeyUp += (_, e) => { if (On(keys) && typing.KeyUp(e.Key)) e.Handled = true; };
        // Key-ups no longer reach an inactive window, so held notes are released as the panel's are.
        Deactivated += (_, _) => { if (On(keys)) typing.Release(); };
        Loaded += Opened;
        timer = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Background, (_, _) => Tick(), Dispatcher);
        quiet = false;
    }

    internal static string? SavedLanguage() => Load().Language;

    internal void RestoreWindow()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
    }

    internal string Text(string key, params object[] args) => labels.Get(key, args);

    internal Brush BrushFor(string key) => (Brush)Resources[key];

    internal void Themed(Window window, bool follow)
    {
        window.Background = BrushFor("Background");
        window.Foreground = BrushFor("Ink");
        if (follow)
        {
            followed.Add(window);
            window.Closed += (_, _) => followed.Remove(window);
        }
    }

    async void Opened(object sender, RoutedEventArgs e)
    {
        _ = mixer.Preload(settings.Engine, settings.Tier);
        // Player routes that a crash left behind are put back before anything new is routed.
        if (routing.Pending)
            try { routing.Recover(); } catch (Exception error) { Failure(error); }
        foreach (var path in await Task.Run(() => InstrumentScan.Paths().ToList()))
            foreach (var found in await InstrumentScan.Probe(path))
                instruments.Items.Add(Named(found.Display, found));
    }

    protected override void OnClosed(EventArgs e)
    {
        timer.Stop();
        SystemEvents.UserPreferenceChanged -= ThemeChanged;
        editor?.Close();
        typing.Close();
        // Also puts a redirected player back and discards an unfinished take.
        mixer.Dispose();
        instrument?.Dispose();
        base.OnClosed(e);
    }

    Route BuildRoute() => new(
        Process: (uint)Selected(player)!,
        IsolationEndpoint: (string?)Selected(capture),
        Output: (string?)Selected(output),
        Separate: On(separate),
        Jam: On(jam),
        Input: (string?)Selected(input),
        InputChannel: (int)Selected(channel)!,
        MidiDevice: (int)Selected(midi)!,
        ComputerKeys: On(keys),
        Instrument: instrument,
        SendToCable: On(sendToCable),
        SynthDrums: On(drums),
        Engine: settings.Engine,
        RedirectPlayer: On(redirect),
        Tier: settings.Tier,
        RecordInputOnly: On(inputOnly),
        ExclusiveAudio: On(exclusive));

    Task Apply() => Configure(mixer.Configure);

    /// <summary>
    /// Hands the route the controls describe now to the mixer. A failure leaves the controls as
    /// they are, so the next change tries again.
    /// </summary>
    async Task Configure(Func<Route, Task> configure)
    {
        var route = BuildRoute();
        try { await configure(route); }
        catch (Exception e) { Failure(e); Stopped(); return; }
        current = route;
        Failure(null);
        if (route.RendersAudio) running = true; else Stopped();
    }

    void Failure(Exception? e)
    {
        failure = e;
        failureText.Text = e switch
        {
            null => "",
            PlayerRoutingException routingFailure => Text(routingFailure.Key),
            SeparationOverload overload => overload.Describe(labels),
            _ => e.Message,
        };
    }

    void Notice(string? key)
    {
        noticeKey = key;
        notice.Text = key is null ? "" : Text(key);
    }

    void Stopped()
    {
        running = false;
        foreach (var track in tracks) track.Meter.Reset();
    }

    void Tick()
    {
        playerLight.Update(mixer.TakeInputPeak());
        if (running)
            for (var index = 0; index < AudioMixer.Names.Length; index++) tracks[index].Meter.Update(mixer.Peak(index));
        var lines = new List<string>();
        if (mixer.SeparationRunning)
        {
            lines.Add(Text("separating", mixer.ActiveDevice ?? "", mixer.LatencyMilliseconds));
            if (!mixer.ReceivingSound) lines.Add(Text("noSound"));
        }
        if (mixer.ExclusiveUnavailable) lines.Add(Text("exclusiveUnavailable"));
        if (running && current is { RedirectPlayer: true } route && routing.OriginalCable(route.Process) is { } cable)
            lines.Add(Text("alreadyOnCable", EndpointName(cable)));
        if (mixer.InputDelayFrames is var delay and >= 0) lines.Add(Text("inputDelay", delay * 1000 / AudioMixer.Rate));
        status.Text = string.Join("\n", lines);
    }

    string EndpointName(string id) =>
        capture.Items.Cast<ComboBoxItem>().FirstOrDefault(item => id.Equals(item.Tag))?.Content as string ?? id;

    void EngineChanged()
    {
        settings = settings with { Engine = (EngineMode)Selected(engine)!, Tier = (SeparationTier)Selected(tier)! };
        Save();
        _ = mixer.Preload(settings.Engine, settings.Tier);
        _ = Apply();
    }

    void LanguageChanged()
    {
        labels.Code = (string)Selected(language)!;
        settings = settings with { Language = labels.Code };
        Save();
        foreach (var translate in translations) translate();
    }

    void InputChanged()
    {
        Refill(channel, 1, Channels((string?)Selected(input)));
        _ = Apply();
    }

    void KeysChanged()
    {
        if (On(keys)) typing.Show(this); else typing.Close();
        _ = Apply();
    }

    void DrumsChanged()
    {
        // The panel shows pads exactly when the kit plays them.
        typing.SetDrumKit(On(drums));
        _ = Apply();
    }

    async void InstrumentChanged()
    {
        var replaced = instrument;
        try { instrument = Selected(instruments) is Instrument chosen ? new VstInstrument(chosen) : null; }
        catch (Exception e) { Failure(e); return; }
        editor?.Close();
        editorButton.IsEnabled = instrument is not null;
        // The audio thread may play the replaced instrument until Configure has stopped its route.
        await Apply();
        replaced?.Dispose();
    }

    void OpenEditor()
    {
        if (editor is not null) { editor.Activate(); return; }
        if (instrument is not { } plugin) return;
        var window = new Window { Owner = this, Title = plugin.Instrument.Display, Width = 800, Height = 600, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Themed(window, false);
        if (!plugin.AttachEditor(new WindowInteropHelper(window).EnsureHandle()))
        {
            window.Close();
            Notice("noEditor");
            return;
        }
        window.Closed += (_, _) => { plugin.RemoveEditor(); editor = null; };
        editor = window;
        window.Show();
    }

    async void RecordClicked()
    {
        if (take is { } recording) { await FinishTake(recording, false); return; }
        Notice(null);
        await Configure(async route => take = await mixer.StartRecording(route));
        RecordLabel();
    }

    async Task FinishTake(OutputRecording ending, bool interrupted)
    {
        if (take != ending) return;
        take = null;
        RecordLabel();
        try
        {
            var recorded = await mixer.FinishRecording(ending);
            Notice(interrupted ? "recordingInterrupted" : recorded is null ? "nothingRecorded" : null);
            if (recorded is null) return;
            var dialog = new SaveFileDialog { Filter = Text("wavFilter"), DefaultExt = ".wav", FileName = Text("takeName", DateTime.Now) };
            if (dialog.ShowDialog(this) == true) recorded.Save(dialog.FileName); else recorded.Discard();
        }
        catch (Exception e) { Failure(e); }
    }

    string RecordKey => take is null ? "record" : "stopRecording";

    void RecordLabel() => record.Content = Text(RecordKey);

    void ShowDiagnostics()
    {
        var text = mixer.DiagnosticPlayback + Environment.NewLine + mixer.Diagnostics.ToString();
        Clipboard.SetText(text);
        var box = new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, BorderThickness = new Thickness(0), Background = BrushFor("Background"), Foreground = BrushFor("Ink") };
        var window = new Window { Owner = this, Title = Text("diagnosticsCopied"), Width = 600, Height = 380, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = box };
        Themed(window, false);
        window.Show();
    }

    void KeyPressed(object sender, KeyEventArgs e)
    {
        // Typing leaves Ctrl and Alt to the window, so Ctrl+1 … Ctrl+5 mute strip rows 1–5.
        if (On(keys) && typing.KeyDown(e.Key, e.IsRepeat)) e.Handled = true;
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is >= Key.D1 and <= Key.D5)
        {
            tracks[e.Key - Key.D1].ToggleMute();
            e.Handled = true;
        }
    }

    void ThemeChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (LightTheme() == lightTheme) return;
        lightTheme = !lightTheme;
        ApplyPalette();
        foreach (var window in followed) Themed(window, false);
        foreach (var track in tracks) track.ApplyTheme();
    }

    void ApplyPalette()
    {
        foreach (var (key, light, dark) in Palette)
        {
            var rgb = lightTheme ? light : dark;
            var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
            brush.Freeze();
            Resources[key] = brush;
        }
    }

    /// <summary>A missing AppsUseLightTheme value counts as light, Windows' default.</summary>
    static bool LightTheme() =>
        Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize")
            ?.GetValue("AppsUseLightTheme") is not 0;

    static Settings Load()
    {
        try { return File.Exists(SettingsFile) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile)) ?? new() : new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // The strip: rows 0–4 are AudioMixer.Names, a null index is the master row.
    UIElement Track(int? index)
    {
        var level = new TrackLevel();
        var track = new MixerTrack(this, index is { } name ? AudioMixer.Names[name] : "Master", index, level);
        level.Changed += () =>
        {
            if (index is { } row) mixer.SetTrack(row, level.Volume, level.Muted);
            else mixer.SetMaster(level.Volume, level.Muted);
        };
        var key = index is { } titled ? "track." + AudioMixer.Names[titled] : "master";
        Translated(() => track.Translate(Text(key)));
        tracks.Add(track);
        return track.Row;
    }

    static IEnumerable<ComboBoxItem> Players()
    {
        var players = new List<ComboBoxItem>();
        foreach (var process in Process.GetProcesses())
            using (process)
                if (process.Id != Environment.ProcessId && process.MainWindowTitle != "")
                    players.Add(Named(process.MainWindowTitle, (uint)process.Id));
        return players.OrderBy(item => (string)item.Content, StringComparer.CurrentCultureIgnoreCase);
    }

    static IEnumerable<ComboBoxItem> Endpoints(DataFlow flow)
    {
        using var devices = new MMDeviceEnumerator();
        var endpoints = new List<ComboBoxItem>();
        foreach (var device in devices.EnumerateAudioEndPoints(flow, DeviceState.Active))
            using (device) endpoints.Add(Named(device.FriendlyName, device.ID));
        return endpoints;
    }

    static IEnumerable<ComboBoxItem> Channels(string? id)
    {
        if (id is null) return [];
        using var devices = new MMDeviceEnumerator();
        using var device = devices.GetDevice(id);
        using var client = device.AudioClient;
        return Enumerable.Range(0, client.MixFormat.Channels).Select(index => Named((index + 1).ToString(), index)).ToList();
    }

    static IEnumerable<ComboBoxItem> MidiDevices() =>
        Enumerable.Range(0, MidiIn.NumberOfDevices).Select(index => Named(MidiIn.DeviceInfo(index).ProductName, index));

    void Translated(Action translate)
    {
        translations.Add(translate);
        translate();
    }

    static ComboBoxItem Named(string name, object? value) => new() { Content = name, Tag = value };

    ComboBoxItem Choice(object? value, string key, params object[] args)
    {
        var item = new ComboBoxItem { Tag = value };
        Translated(() => item.Content = Text(key, args));
        return item;
    }

    static object? Selected(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag;

    static ComboBoxItem? Find(ComboBox box, object? value) =>
        box.Items.Cast<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, value));

    /// <summary>
    /// Replaces the items after the fixed ones and keeps the chosen value when it is still listed,
    /// else falls back to the first item. True when the chosen value changed.
    /// </summary>
    bool Refill(ComboBox box, int fixedItems, IEnumerable<ComboBoxItem> items)
    {
        var chosen = Selected(box);
        var was = quiet;
        quiet = true;
        while (box.Items.Count > fixedItems) box.Items.RemoveAt(fixedItems);
        foreach (var item in items) box.Items.Add(item);
        box.SelectedItem = Find(box, chosen) ?? (fixedItems > 0 ? box.Items[0] : null);
        quiet = was;
        return !Equals(Selected(box), chosen);
    }

    /// <summary>
    /// A list whose first items are fixed; with a source, the rest is read now and again each time
    /// the list opens.
    /// </summary>
    ComboBox List(Action changed, ComboBoxItem[] fixedItems, Func<IEnumerable<ComboBoxItem>>? source = null)
    {
        var box = new ComboBox { Margin = new Thickness(0, 3, 0, 3) };
        foreach (var item in fixedItems) box.Items.Add(item);
        box.SelectedIndex = fixedItems.Length > 0 ? 0 : -1;
        if (source is not null)
        {
            Refill(box, fixedItems.Length, source());
            box.DropDownOpened += (_, _) => { if (Refill(box, fixedItems.Length, source())) changed(); };
        }
        box.SelectionChanged += (_, _) => { if (!quiet) changed(); };
        return box;
    }

    CheckBox Check(string key, Action changed)
    {
        var box = new CheckBox { Margin = new Thickness(0, 4, 14, 4) };
        // CheckBox styles set their own text colour, so it is taken from the theme.
        box.SetResourceReference(ForegroundProperty, "Ink");
        Translated(() => box.Content = Text(key));
        box.Click += (_, _) => changed();
        return box;
    }

    Button Command(Func<string> key, Action clicked)
    {
        var button = new Button { Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 8, 0) };
        Translated(() => button.Content = Text(key()));
        button.Click += (_, _) => clicked();
        return button;
    }

    TextBlock Caption(string key)
    {
        var caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        Translated(() => caption.Text = Text(key));
        return caption;
    }

    /// <summary>One form row: a caption and its control, or, without a key, a control across both columns.</summary>
    void Field(Grid form, string? key, FrameworkElement control)
    {
        var row = form.RowDefinitions.Count;
        form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (key is not null)
        {
            var caption = Caption(key);
            Grid.SetRow(caption, row);
            form.Children.Add(caption);
        }
        Grid.SetRow(control, row);
        Grid.SetColumn(control, key is null ? 0 : 1);
        Grid.SetColumnSpan(control, key is null ? 2 : 1);
        form.Children.Add(control);
    }

    static DockPanel Docked(FrameworkElement main, FrameworkElement side)
    {
        DockPanel.SetDock(side, Dock.Right);
        side.VerticalAlignment = VerticalAlignment.Center;
        return new DockPanel { Children = { side, main } };
    }

    static WrapPanel Wrapped(params UIElement[] children)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    static bool On(CheckBox box) => box.IsChecked == true;
}
