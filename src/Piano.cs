/*
 * The built-in instrument heard when jamming with computer keys or a MIDI device and no VST
 * instrument or drum kit. Midi takes a message whose status has its channel bits masked off, and
 * Sample gives the next mono sample at AudioMixer.Rate. Eight voices each play a sine with two
 * quieter overtones, scaled by velocity, rising over 5 ms while held and fading over 60 ms once
 * let go. Pitch bend moves every voice by up to two semitones, and controller 1 adds a 5.5 Hz
 * vibrato of up to half a semitone.
 */
namespace Separatit;

internal sealed class Piano
{
    private const int Voices = 8;
    /// <summary>Per-sample level steps: 0 to 1 in 5 ms, and 1 to 0 in 60 ms.</summary>
    private const double Attack = 1 / (0.005 * AudioMixer.Rate), Release = 1 / (0.06 * AudioMixer.Rate);
    private const double BendRange = 2, VibratoDepth = 0.5, VibratoRate = 5.5;
    private readonly Voice[] voices = new Voice[Voices];
    /// <summary>The bend and the vibrato depth, both in semitones.</summary>
    private double bend, vibrato;
    private double vibratoPhase;

    private struct Voice
    {
        internal int Note;
        internal bool Held;
        internal double Gain, Level, Phase, Step;
    }

    internal void Midi(uint status, int data1, int data2)
    {
        switch (status)
        {
            case 0x90 when data2 > 0: Start(data1, data2); break;
            // A note-on with velocity 0 is a note-off.
            case 0x80 or 0x90:
                for (int index = 0; index < Voices; index++)
                    if (voices[index].Note == data1) voices[index].Held = false;
                break;
            // data1 | data2 << 7 runs from 0 to 16383 with the centre at 8192.
            case 0xE0: bend = ((data1 | data2 << 7) - 8192) / 8192.0 * BendRange; break;
            case 0xB0 when data1 == 1: vibrato = data2 / 127.0 * VibratoDepth; break;
        }
    }

    /// <summary>
    /// A note already sounding takes its own voice again; otherwise the quietest voice not held,
    /// or failing that the quietest held one. The level ramps on from where it is, so nothing
    /// clicks.
    /// </summary>
    private void Start(int note, int velocity)
    {
        int chosen = 0;
        for (int index = 0; index < Voices; index++)
        {
            ref Voice voice = ref voices[index];
            if ((voice.Held || voice.Level > 0) && voice.Note == note) { chosen = index; break; }
            ref Voice best = ref voices[chosen];
            if (!voice.Held && best.Held || voice.Held == best.Held && voice.Level < best.Level) chosen = index;
        }
        ref Voice start = ref voices[chosen];
        start.Note = note;
        start.Held = true;
        start.Gain = 0.25 * velocity / 127;
        start.Step = 440 * Math.Pow(2, (note - 69) / 12.0) / AudioMixer.Rate;
    }

    internal float Sample()
    {
        vibratoPhase += VibratoRate / AudioMixer.Rate;
        vibratoPhase -= Math.Floor(vibratoPhase);
        double ratio = Math.Pow(2, (bend + vibrato * Math.Sin(2 * Math.PI * vibratoPhase)) / 12);
        double sum = 0;
        for (int index = 0; index < Voices; index++)
        {
            ref Voice voice = ref voices[index];
            voice.Level = voice.Held ? Math.Min(1, voice.Level + Attack) : Math.Max(0, voice.Level - Release);
            if (voice.Level == 0) continue;
            voice.Phase += voice.Step * ratio;
            voice.Phase -= Math.Floor(voice.Phase);
            double angle = 2 * Math.PI * voice.Phase;
            sum += voice.Gain * voice.Level * (Math.Sin(angle) + 0.3 * Math.Sin(2 * angle) + 0.1 * Math.Sin(3 * angle));
        }
        return (float)sum;
    }
}
