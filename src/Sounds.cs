/*
 * Builds each sound as an in-memory WAV sine tone and starts it without waiting. Play picks a
 * pitch and length for the Sound, scales by Volume and keeps only the newest SoundPlayer in a
 * static field, disposing the previous one first.
 */
using System.Media;

namespace TalkPanelDesk;

public enum Sound { SignIn, SignOut, Page, Quiet, Problem, Download }

/// <summary>Short tones made in code, one for each sound, played without waiting.</summary>
public static class Sounds
{
    public static bool On { get; set; } = true;

    /// <summary>In percent.</summary>
    public static int Volume { get; set; } = 80;

    static SoundPlayer? _player;

    public static void Play(Sound sound)
    {
        if (!On) return;
        var (hz, ms) = sound switch
        {
            Sound.SignIn => (660, 180),
            Sound.SignOut => (440, 180),
            Sound.Page => (880, 60),
            Sound.Quiet => (520, 30),
            Sound.Problem => (220, 300),
            _ => (990, 120),
        };
        _player?.Dispose();
        // Volume is clamped first, so 150 plays as 100 and a negative value gives silence.
        _player = new SoundPlayer(new MemoryStream(Tone(hz, ms, Math.Clamp(Volume, 0, 100))));
        _player.Play();
    }

    /// <summary>A 16-bit mono WAV file of a sine tone.</summary>
    static byte[] Tone(int hz, int ms, int volume)
    {
        const int rate = 22050;
        // For Page, 22050 * 60 / 1000 gives 1323 samples, so 2646 data bytes and a RIFF size of 36
        // + 2646 = 2682.
        int samples = rate * ms / 1000;
        using var m = new MemoryStream();
        using var w = new BinaryWriter(m);
        w.Write("RIFF".ToCharArray()); w.Write(36 + samples * 2); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2);
        w.Write((short)2); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(samples * 2);
        for (int i = 0; i < samples; i++)
            w.Write((short)(Math.Sin(2 * Math.PI * hz * i / rate) * short.MaxValue * volume / 100));
        w.Flush();
        return m.ToArray();
    }
}
