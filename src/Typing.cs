/*
 * Turns key presses and mouse clicks into note-on and note-off calls on the play callback, and
 * into packed three-byte messages on the send callback. In piano mode, keys map to semitone
 * offsets above a movable base note; in drum mode, they map to fixed pad notes. Every note that
 * sounds is tracked as held by a key, held by the mouse or kept by sustain, and the button
 * highlights are drawn from that state. Show builds the panel for the current mode and routes the
 * window's key events into KeyDown and KeyUp. Release silences everything and resets bend and
 * modulation, and it runs whenever the panel is deactivated, closed or switched between modes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Separatit;

/// <summary>A small on-screen keyboard panel that plays notes or drum pads through the supplied
/// callbacks.  The home row plays an octave and a half, Z/X shift the octave, C/V change the
/// note velocity, Tab toggles sustain, digits 3–8 set the modulation wheel and 1/2 bend the pitch.</summary>
internal sealed class Typing
{
    /// <summary>
    /// Semitone offsets above basis. For example, with basis 60, G plays 67 and the semicolon key
    /// (Oem1) plays 76.
    /// </summary>
    private static readonly Dictionary<Key, int> White = new() { [Key.A] = 0, [Key.S] = 2, [Key.D] = 4, [Key.F] = 5, [Key.G] = 7, [Key.H] = 9, [Key.J] = 11, [Key.K] = 12, [Key.L] = 14, [Key.Oem1] = 16 };
    private static readonly Dictionary<Key, int> Black = new() { [Key.W] = 1, [Key.E] = 3, [Key.T] = 6, [Key.Y] = 8, [Key.U] = 10, [Key.O] = 13, [Key.P] = 15 };
    private sealed record Pad(Key Key, int Note, string Sound);
    /// <summary>
    /// Pads are laid out five to a row in this order. Each pad's Note is what gets played and is
    /// also the key into padButtons.
    /// </summary>
    private static readonly Pad[] Pads =
    [
        new(Key.Q, 45, "lowTom"),
        new(Key.W, 47, "midTom"),
        new(Key.E, 50, "highTom"),
        new(Key.R, 49, "crash"),
        new(Key.T, 36, "kick"),
        new(Key.A, 51, "ride"),
        new(Key.S, 46, "openHat"),
        new(Key.D, 42, "closedHat"),
        new(Key.F, 38, "snare"),
        new(Key.G, 39, "clap")
    ];
    private static readonly Key[] Modulation = [Key.D3, Key.D4, Key.D5, Key.D6, Key.D7, Key.D8];
    internal static int? DrumNote(Key key) => Array.Find(Pads, pad => pad.Key == key)?.Note;
    /// <summary>
    /// Holds the note each key started, so that KeyUp releases that same note even if the octave
    /// was shifted in between.
    /// </summary>
    private readonly Dictionary<Key, int> held = [];
    private readonly Dictionary<int, Button> padButtons = [];
    /// <summary>
    /// Pad notes currently pressed with the mouse. A note stays sounding while either the mouse or
    /// a key still holds it.
    /// </summary>
    private readonly HashSet<int> mouseNotes = [];
    private readonly Dictionary<Key, Button> keys = [];
    /// <summary>
    /// Notes whose keys were let go while sustain was on. Their note-offs are sent only when
    /// sustain ends or on Release.
    /// </summary>
    private readonly HashSet<int> sustained = [];
    private readonly Action<int, int> play;
    private readonly Action<uint> send;
    private Window? panel;
    private TextBlock? status;
    private bool sustain;
    internal bool DrumKit { get; private set; } = true;
    private int basis = 60;
    private int velocity = 96;
    /// <summary>
    /// The digit key that started a bend, so that only its key-up recenters the pitch.
    /// </summary>
    private Key? bending;
    public Typing(Action<int, int> play, Action<uint> send) { this.play = play; this.send = send; }
    internal bool KeyDown(Key key, bool repeated)
    {
        // Returns false so that Ctrl and Alt shortcuts are left unhandled for the window.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) return false;
        int note = -1;
        if (DrumKit)
        {
            note = DrumNote(key) ?? -1;
            // In drum mode, only pad keys and C/V are handled, so octave, sustain, bend and
            // modulation keys fall through as unhandled.
            if (note < 0 && key is not (Key.C or Key.V)) return false;
        }
        else if (White.TryGetValue(key, out var offset) || Black.TryGetValue(key, out offset)) note = basis + offset;
        if (note >= 0)
        {
            if (!repeated && !held.ContainsKey(key))
            {
                held[key] = note;
                // Dropping a re-struck note from sustained keeps a later ReleaseSustain from
                // cutting it off while its key is still down.
                sustained.Remove(note);
                play(note, velocity);
                if (DrumKit) HighlightPad(note); else Highlight(key);
            }
            return true;
        }
        int modulation = Array.IndexOf(Modulation, key);
        // Packs status 0xB0, controller 1 and a value spread over 0 to 127. For example, D5 is
        // index 2, and 2 * 127 / 5 = 50, while D8 gives 127.
        if (modulation >= 0) { if (!repeated) send((uint)(0xB0 << 16 | 1 << 8 | modulation * 127 / 5)); return true; }
        if (key is Key.D1 or Key.D2)
        {
            // D1 sends the lowest bend (both data bytes 0), and D2 sends the highest (both 0x7F).
            if (!repeated) { bending = key; send(key == Key.D1 ? 0xE0u << 16 : 0xE0u << 16 | 0x7Fu << 8 | 0x7Fu); }
            return true;
        }
        if (key is not (Key.Tab or Key.C or Key.V or Key.X or Key.Z)) return false;
        if (!repeated)
        {
            // The base note is clamped to 0 through 108. With the largest offset of 16, the
            // highest note played is 124.
            if (key is Key.X or Key.Z) basis = Math.Clamp(basis + (key == Key.X ? 12 : -12), 0, 108);
            // Steps by 16 within 16 to 127. For example, 96 goes to 112, and then to 127 once
            // clamped.
            if (key is Key.C or Key.V) velocity = Math.Clamp(velocity + (key == Key.V ? 16 : -16), 16, 127);
            if (key == Key.Tab) { sustain = !sustain; if (!sustain) ReleaseSustain(); }
            RefreshStatus();
        }
        return true;
    }
    internal bool KeyUp(Key key)
    {
        // Recenters the bend: the first data byte is 0 and the second is 0x40.
        if (key == bending) { bending = null; send(0xE0u << 16 | 0x40u); return true; }
        if (!held.Remove(key, out int note)) return false;
        // A note that another key still holds, after an octave shift, keeps sounding.
        if (!held.ContainsValue(note))
        {
            if (sustain) sustained.Add(note);
            else if (!mouseNotes.Contains(note)) play(note, 0);
        }
        if (DrumKit) HighlightPad(note); else Highlight(key);
        return true;
    }
    private void ReleaseSustain() { foreach (int note in sustained) play(note, 0); sustained.Clear(); }
    internal void Release()
    {
        var played = held.Keys.ToArray();
        // Distinct prevents a note held by both a key and the mouse from getting two note-offs.
        foreach (int note in held.Values.Concat(mouseNotes).Distinct()) play(note, 0);
        held.Clear(); mouseNotes.Clear();
        foreach (var key in played) Highlight(key);
        foreach (var note in padButtons.Keys) HighlightPad(note);
        ReleaseSustain();
        if (bending is not null) { bending = null; send(0xE0u << 16 | 0x40u); }
        // Sends a modulation value of 0.
        send(0xB0u << 16 | 1u << 8);
    }
    internal void SetDrumKit(bool on)
    {
        if (on == DrumKit) return;
        Release();
        sustain = false;
        DrumKit = on;
        // Close must run first: its Closed handler nulls panel, and Show only rebuilds when panel
        // is null.
        if (panel?.Owner is MixerWindow owner) { Close(); Show(owner); }
    }
    internal void Show(MixerWindow owner)
    {
        if (panel is not null) { panel.Activate(); return; }
        panel = new Window { Owner = owner, Title = owner.Text("musicalTyping"), Width = 376, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
        owner.Themed(panel, false);
        var stack = new StackPanel { Margin = new Thickness(16) };
        var surface = new Canvas { Width = 340, Height = 92 };
        if (DrumKit)
        {
            int index = 0;
            foreach (var pad in Pads)
            {
                var button = new Button { Content = $"{pad.Key}\n{owner.Text("drum." + pad.Sound)}", Width = 65, Height = 43, FontSize = 10, Focusable = false };
                // Add fails when the pad is already down, so a second press does not retrigger it.
                button.PreviewMouseLeftButtonDown += (_, _) => { if (mouseNotes.Add(pad.Note)) play(pad.Note, velocity); HighlightPad(pad.Note); };
                button.PreviewMouseLeftButtonUp += (_, _) => { if (mouseNotes.Remove(pad.Note) && !held.ContainsValue(pad.Note)) play(pad.Note, 0); HighlightPad(pad.Note); };
                // A mouse-up followed by a capture loss sends only one note-off, because the
                // second Remove returns false.
                button.LostMouseCapture += (_, _) => { if (mouseNotes.Remove(pad.Note) && !held.ContainsValue(pad.Note)) play(pad.Note, 0); HighlightPad(pad.Note); };
                padButtons[pad.Note] = button;
                HighlightPad(pad.Note);
                // Lays out a grid 68 px wide and 47 px high. For example, index 7 lands at x 136,
                // y 47.
                PlaceButton(surface, button, index % 5 * 68, index / 5 * 47);
                index++;
            }
        }
        else
        {
            int offset = 0;
            foreach (var key in White.Keys) PianoKey(surface, key, offset++ * 34);
            var offsets = new[] { 1, 2, 4, 5, 6, 8, 9 };
            offset = 0;
            // The black keys are 23 px wide, so subtracting 11.5 centers each on the boundary
            // between two white keys, e.g. W at 22.5 over the A/S edge at 34. Offsets 3 and 7 are
            // skipped, so there is no black key between D/F or J/K.
            foreach (var key in Black.Keys) PianoKey(surface, key, offsets[offset++] * 34 - 11.5, true);
        }
        stack.Children.Add(surface);
        status = new TextBlock { Margin = new Thickness(0, 11, 0, 8), FontFamily = new FontFamily("Consolas"), HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(status);
        if (!DrumKit) stack.Children.Add(new TextBlock { Text = owner.Text("typingControls"), FontSize = 11, Foreground = owner.BrushFor("Secondary"), HorizontalAlignment = HorizontalAlignment.Center });
        panel.Content = stack;
        panel.PreviewKeyDown += (_, args) => args.Handled = KeyDown(args.Key, args.IsRepeat);
        panel.PreviewKeyUp += (_, args) => args.Handled = KeyUp(args.Key);
        // Key-ups no longer reach an inactive window, so every note is released here to keep it
        // from hanging.
        panel.Deactivated += (_, _) => Release();
        // Clearing these fields lets the next Show build a fresh window, and it makes the
        // highlight methods skip buttons that no longer exist.
        panel.Closed += (_, _) => { Release(); panel = null; status = null; keys.Clear(); padButtons.Clear(); };
        RefreshStatus();
        panel.Show();
    }
    internal void Close() => panel?.Close();
    /// <summary>
    /// Focusable is false so that clicks leave keyboard focus on the window, which keeps its key
    /// handlers receiving input.
    /// </summary>
    private void PianoKey(Canvas piano, Key key, double offset, bool black = false) => AddKey(piano, new Button { Content = key == Key.Oem1 ? ";" : key.ToString(), Width = black ? 23 : 32, Height = black ? 53 : 92, FontFamily = new FontFamily("Consolas"), BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Bottom, Padding = new Thickness(0, 0, 0, 8), Focusable = false }, key, offset, 0);
    private void AddKey(Canvas surface, Button button, Key key, double x, double y)
    {
        // Mouse presses on piano keys go through the same held-key state as the keyboard, so a
        // repeated KeyUp is harmless.
        button.PreviewMouseLeftButtonDown += (_, _) => KeyDown(key, false);
        button.PreviewMouseLeftButtonUp += (_, _) => KeyUp(key);
        button.LostMouseCapture += (_, _) => KeyUp(key);
        keys[key] = button;
        Highlight(key);
        PlaceButton(surface, button, x, y);
    }
    private static void PlaceButton(Canvas surface, Button button, double x, double y)
    {
        Canvas.SetLeft(button, x); Canvas.SetTop(button, y); surface.Children.Add(button);
    }
    private void HighlightPad(int note)
    {
        if (!padButtons.TryGetValue(note, out var button)) return;
        // A pad is lit while either a key or the mouse holds its note.
        bool on = held.ContainsValue(note) || mouseNotes.Contains(note);
        button.Background = new SolidColorBrush(on ? Color.FromRgb(18, 207, 82) : Color.FromRgb(235, 235, 235));
        button.Foreground = Brushes.Black;
    }
    private void Highlight(Key key)
    {
        if (!keys.TryGetValue(key, out var button)) return;
        // The keys dictionary is only filled in piano mode, so in drum mode this method returns
        // early.
        bool on = held.ContainsKey(key), black = !DrumKit && Black.ContainsKey(key);
        button.Background = new SolidColorBrush(on ? Color.FromRgb(18, 207, 82) : black ? Color.FromRgb(38, 38, 38) : Color.FromRgb(235, 235, 235));
        button.Foreground = black && !on ? Brushes.White : Brushes.Black;
    }
    private void RefreshStatus()
    {
        // Does nothing while no panel is shown. The octave label is basis / 12 - 1, so the default
        // 60 shows 4.
        if (status is null || panel?.Owner is not MixerWindow owner) return;
        status.Text = DrumKit
            ? $"C/V · {owner.Text("typingVelocity", velocity)}"
            : $"{owner.Text("typingOctave", basis / 12 - 1)}   {owner.Text("typingVelocity", velocity)}   {(sustain ? "■" : "□")} {owner.Text("typingSustain")}";
    }
}
