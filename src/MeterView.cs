/*
 * Builds one mixer row per track and keeps it in step with a shared TrackLevel. The fader, the
 * mute button and the Toggle/Reset calls all write through TrackLevel.Set, whose Changed event
 * calls Render to redraw the row from the stored values. Render itself moves the fader, so a
 * rendering flag stops that move from feeding back into Set. TrackMeter draws the row's level bar
 * from peaks pushed into Update, rising at once and falling at a timed rate.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Separatit;

/// <summary>
/// Volume and mute state for one track; Changed fires only when a Set call actually alters either
/// value.
/// </summary>
sealed class TrackLevel
{
    internal int Volume { get; private set; } = 100;
    internal bool Muted { get; private set; }

    internal event Action? Changed;

    internal void Set(int volume, bool muted)
    {
        if (volume == Volume && muted == Muted) return;
        Volume = volume;
        Muted = muted;
        Changed?.Invoke();
    }
}

// A track's own row: title, fader, percentage and mute, with its live level under the
// fader.
// Row height: strip rows carry the meter; the master row is shorter and has none.
sealed class MixerTrack
{
    readonly Grid row = new();
    readonly MixerWindow window;
    readonly TrackLevel level;
    readonly int? index;
    readonly TextBlock label = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly Slider fader = new();
    readonly TextBlock percentage = new() { FontSize = 12, Width = 34, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
    readonly Button speaker = new();
    readonly Path speakerWaves;
    /// <summary>
    /// True while Render writes the fader, so ValueChanged ignores its own updates.
    /// </summary>
    bool rendering;

    internal Button MuteButton => speaker;
    // Path mini-language geometry: a speaker cone, then either wave arcs or a slash
    // for mute.
    static readonly Geometry SpeakerCone = Geometry.Parse("M0,5 L4,5 8,1 8,13 4,9 0,9 Z");
    static readonly Geometry SpeakerWaves = Geometry.Parse("M11,4 Q14,7 11,10 M14,2 Q18,7 14,12");
    static readonly Geometry SpeakerSlash = Geometry.Parse("M1,0 L16,14");
    internal Grid Row => row;
    internal TrackMeter Meter { get; }

    internal MixerTrack(MixerWindow window, string name, int? index, TrackLevel level)
    {
        this.window = window;
        this.level = level;
        this.index = index;
        // A null index marks the master row: it is shorter, has a bold title, a fader capped at
        // 100, fixed automation ids, and no meter or shortcut hint.
        row.Height = index is null ? 36 : 50;
        foreach (var width in new GridLength[] { new(86), new(1, GridUnitType.Star), new(56), new(40) })
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        label.Text = name;
        if (index is null) label.FontWeight = FontWeights.SemiBold;
        At(label, 0);
        var stack = new Grid { Height = 37 };
        fader.Value = 100;
        fader.Style = (Style)window.FindResource("GainSlider");
        fader.Height = 25;
        fader.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(fader, name + " volume");
        if (index is null) { fader.Maximum = 100; AutomationProperties.SetAutomationId(fader, "masterVolume"); }
        fader.SmallChange = 1;
        fader.LargeChange = 10;
        // While dragging, the fader snaps to unity when it comes close to it.
        var dragging = false;
        fader.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent, new System.Windows.Controls.Primitives.DragStartedEventHandler((_, _) => dragging = true));
        fader.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler((_, _) => dragging = false));
        fader.ValueChanged += (_, _) =>
        {
            if (rendering) return;
            // Example: a drag reaching 98.6 gives |98.6 - 100| < 2, so volume becomes 100 and the
            // thumb is pulled onto 100; a keyboard step to 98.6 rounds to 99 instead.
            var volume = dragging && Math.Abs(fader.Value - 100) < 2 ? 100 : (int)Math.Round(fader.Value);
            level.Set(volume, level.Muted);
            // Setting Value here raises ValueChanged again, which then finds exactly 100 and
            // stops.
            if (dragging && volume == 100 && fader.Value != 100) fader.Value = 100;
        };
        // Double-clicking returns the fader to 100%, and the event is marked handled so it goes no
        // further.
        fader.MouseDoubleClick += (_, e) => { fader.Value = 100; e.Handled = true; };
        stack.Children.Add(fader);
        // The meter is always created so callers can reach it, but only strip rows display it.
        Meter = new TrackMeter { Height = 4, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        if (index is not null) stack.Children.Add(Meter);   // the master row has no meter
        At(stack, 1);
        At(percentage, 2);
        speaker.Style = (Style)window.FindResource("IconButton");
        // Both icon paths take their colour from the button's Foreground, so the style's colour
        // changes reach the icon.
        var iconBrush = new System.Windows.Data.Binding("Foreground") { Source = speaker };
        var cone = new Path { Data = SpeakerCone };
        cone.SetBinding(Shape.FillProperty, iconBrush);
        speakerWaves = new Path { StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        speakerWaves.SetBinding(Shape.StrokeProperty, iconBrush);
        speaker.Content = new Viewbox { Width = 15, Height = 13, Child = new Canvas { Width = 16, Height = 14, Children = { cone, speakerWaves } } };
        speaker.Click += (_, _) => ToggleMute();
        if (index is null) AutomationProperties.SetAutomationId(speaker, "masterMute");
        At(speaker, 3);
        level.Changed += Render;
        ApplyTheme();
    }

    /// <summary>
    /// Re-reads the theme brushes for the meter, redraws it, then re-renders the row so the text
    /// and fader colours follow.
    /// </summary>
    internal void ApplyTheme()
    {
        Meter.Idle = window.BrushFor("MeterIdle");
        Meter.Active = window.BrushFor("Ink");
        Meter.InvalidateVisual();
        Render();
    }

    internal void Translate(string title)
    {
        label.Text = title;
        label.ToolTip = title;
        fader.ToolTip = window.Text("sliderHelp");
        // Strip rows wrap the title in the localized volume label, while the master row uses the
        // title alone.
        AutomationProperties.SetName(fader, index is null ? title : window.Text("volume", title));
        Render();
    }

    internal void ToggleMute() => level.Set(level.Volume, !level.Muted);
    internal void Reset() => level.Set(100, false);

    void Render()
    {
        var muted = level.Muted;
        var volume = level.Volume;
        rendering = true;
        fader.Value = volume;
        rendering = false;
        fader.Tag = muted;
        AutomationProperties.SetHelpText(fader, $"{volume}%");
        percentage.Text = $"{volume}%";
        percentage.Foreground = window.BrushFor("Secondary");
        label.Foreground = window.BrushFor(muted ? "Secondary" : "Ink");
        fader.Foreground = window.BrushFor(muted ? "Rail" : "Ink");
        speakerWaves.Data = muted ? SpeakerSlash : SpeakerWaves;
        speaker.Tag = muted;
        AutomationProperties.SetName(speaker, window.Text(muted ? "unmute" : "mute", label.Text));
        // Example: index 0 gives the tooltip suffix (Ctrl+1).
        speaker.ToolTip = AutomationProperties.GetName(speaker) + (index is { } ? $" (Ctrl+{index + 1})" : "");
    }

    void At(UIElement element, int column)
    {
        Grid.SetColumn(element, column);
        row.Children.Add(element);
    }
}

// A row of round-cornered marks across the strip, lit as the track's level rises.
sealed class TrackMeter : FrameworkElement
{
    internal Brush Idle { get; set; } = Brushes.LightGray;
    internal Brush Active { get; set; } = Brushes.Gray;
    const double Floor = -48;                   // dB at the bottom of the scale
    const double ReleasePerSecond = 1.0 / 1.2;  // a full-scale fall takes 1.2 s

    double value;                               // the released 0...1 level
    long lastUpdate;                            // to pace the release off elapsed time

    internal void Update(float peak)
    {
        var now = Stopwatch.GetTimestamp();
        // The first update after creation or Reset has no elapsed time, so the level cannot fall
        // on it.
        var elapsed = lastUpdate == 0 ? 0 : (double)(now - lastUpdate) / Stopwatch.Frequency;
        lastUpdate = now;
        // The peak is converted to dB and mapped so that -48 dB is 0 and 0 dB is 1; a peak of
        // 0.0631 is about -24 dB and gives 0.5, while zero is held at 0.0001 (-80 dB) and clamps
        // to 0.
        var target = Math.Clamp((20 * Math.Log10(Math.Max(peak, 0.0001f)) - Floor) / -Floor, 0.0, 1.0);
        // The level jumps up to a louder target at once but falls no faster than the release rate:
        // 0.3 s after a full-scale reading into silence it stands at 0.75.
        var released = Math.Max(target, Math.Max(0, value - ReleasePerSecond * elapsed));
        // Changes under 0.002 skip the redraw, except the last step down to silence.
        if (Math.Abs(value - released) < 0.002 && (released > 0 || value == 0)) return;
        value = released;
        InvalidateVisual();
    }

    internal void Reset()
    {
        lastUpdate = 0;
        if (value == 0) return;
        value = 0;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        // Marks are 2 px wide on a 4 px pitch; a width of 102 px gives 26 marks, and a level of
        // 0.5 lights the first 13.
        var count = (int)((ActualWidth + 2) / 4);
        for (var bar = 0; bar < count; bar++)
            context.DrawRoundedRectangle(bar < value * count ? Active : Idle, null,
                new Rect(bar * 4, 0, 2, ActualHeight), 1, 1);
    }
}
