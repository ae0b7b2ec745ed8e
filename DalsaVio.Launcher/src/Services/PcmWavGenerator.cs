/*
 * Synthesizes each sound effect sample by sample into an array of 16-bit values, then wraps it
 * with EncodeWav into a complete in-memory WAV file. The public methods set each effect's
 * duration, frequencies and loudness. They clamp the volume to 0–1 and hand off to a private
 * generator. GeneratePokeVoiceWav picks its generator from the reaction style. All output shares
 * the 22050 Hz, mono, 16-bit format that EncodeWav writes into the header.
 */
using System;
using System.IO;
using System.Text;
using DalsaVio.Launcher.Models;

namespace DalsaVio.Launcher.Services;

/// <summary>
/// Computes the app's sound effects (SFX) as clean 16-bit PCM, 22050 Hz mono waveforms.
/// </summary>
public static class PcmWavGenerator
{
    public static byte[] GenerateFootstepWav(double volume = 1.0)
    {
        // A 40 ms tone that glides from 120 Hz down to 60 Hz at 35 % of full scale. At volume 0.5
        // its peak is 0.175 of full scale.
        return GenerateTone(40, 22050, 120, 60, 0.35 * Math.Clamp(volume, 0.0, 1.0));
    }

    /// <summary>
    /// The volume is clamped once and passed on. The default style and any enum value not listed
    /// below both produce the heroic fanfare.
    /// </summary>
    public static byte[] GeneratePokeVoiceWav(double volume = 1.0, ReactionAudioStyle style = ReactionAudioStyle.HeroicFanfare)
    {
        var v = Math.Clamp(volume, 0.0, 1.0);
        return style switch
        {
            ReactionAudioStyle.PleasantChime => GenerateDualChime(200, 22050, 523.25, 659.25, v), // Soft double chime (the earlier default)
            ReactionAudioStyle.CartoonBoing => GenerateCartoonBoing(240, 22050, v),               // Comic springy boing
            ReactionAudioStyle.SciFiSpark => GenerateSciFiSpark(140, 22050, v),                   // Futuristic two-tone laser spark
            ReactionAudioStyle.BattleTaiko => GenerateBattleTaiko(170, 22050, v),                 // Deep drum hit (taiko)
            _ => GenerateHeroicFanfare(240, 22050, v)                                             // Bright heroic fanfare
        };
    }

    public static byte[] GenerateCelebrationFanfareWav(double volume = 1.0)
    {
        // A 340 ms, four-note arpeggio whose level comes only from the clamped volume.
        return GenerateCelebrationArpeggio(340, 22050, Math.Clamp(volume, 0.0, 1.0));
    }

    public static byte[] GenerateDropLandingWav(double volume = 1.0)
    {
        // A 90 ms drop from 90 Hz to 40 Hz at 60 % of full scale, louder and lower than the
        // footstep.
        return GenerateTone(90, 22050, 90, 40, 0.6 * Math.Clamp(volume, 0.0, 1.0));
    }

    public static byte[] GenerateWhooshWav(double volume = 1.0)
    {
        // A 250 ms noise burst, with its loudness scaled inside the generator.
        return GenerateNoiseSweep(250, 22050, Math.Clamp(volume, 0.0, 1.0));
    }

    private static byte[] GenerateHeroicFanfare(int durationMs, int sampleRate, double volume)
    {
        // The sample count comes from the duration. For example, 22050 × 0.24 gives about 5292
        // samples, and the cast truncates any fraction.
        int numSamples = (int)(sampleRate * (durationMs / 1000.0));
        short[] samples = new short[numSamples];
        double[] freqs = { 523.25, 659.25, 783.99 }; // C5, E5, G5
        // Three equal notes. With about 5292 samples, each note is about 1764 samples, or roughly
        // 80 ms.
        int noteLen = numSamples / 3;

        for (int i = 0; i < numSamples; i++)
        {
            // Math.Min keeps any samples left over by the integer division on the last note, so
            // the index never passes the end of freqs.
            int noteIdx = Math.Min(2, i / noteLen);
            double freq = freqs[noteIdx];
            
            double noteT = (double)(i % noteLen) / noteLen;
            // Each note gets its own half-sine envelope, which rises from zero to a peak mid-note
            // and falls back, so note changes start and end at silence.
            double env = Math.Sin(Math.PI * Math.Clamp(noteT, 0.0, 1.0));
            
            double wave = Math.Sin(2 * Math.PI * freq * (i / (double)sampleRate));
            // An octave harmonic at 35 % weight brightens the tone.
            double harmonic = Math.Sin(2 * Math.PI * (freq * 2) * (i / (double)sampleRate)) * 0.35;
            
            // At full volume, peaks reach about (1 + 0.35) × 0.75 ≈ 1.01. The clamp on the next
            // line keeps the scaled value within the short range.
            double val = (wave + harmonic) * env * 0.75 * volume;
            samples[i] = (short)(Math.Clamp(val, -1.0, 1.0) * 32767);
        }
        return EncodeWav(samples, sampleRate);
    }

    private static byte[] GenerateDualChime(int durationMs, int sampleRate, double freq1, double freq2, double volume = 1.0)
    {
        int numSamples = (int)(sampleRate * (durationMs / 1000.0));
        short[] samples = new short[numSamples];

        for (int i = 0; i < numSamples; i++)
        {
            double t = i / (double)numSamples;
            // The decay runs from full level at the start to zero at the end. Halfway through it
            // is 0.5^1.4 ≈ 0.38.
            double env = Math.Pow(1.0 - t, 1.4);
            
            double wave = (Math.Sin(2 * Math.PI * freq1 * (i / (double)sampleRate)) * 0.5 +
                           Math.Sin(2 * Math.PI * freq2 * (i / (double)sampleRate)) * 0.5) * env * 0.75 * volume;
            samples[i] = (short)(wave * 32767);
        }
        return EncodeWav(samples, sampleRate);
    }

    private static byte[] GenerateCartoonBoing(int durationMs, int sampleRate, double volume)
    {
        int numSamples = (int)(sampleRate * (durationMs / 1000.0));
        short[] samples = new short[numSamples];

        for (int i = 0; i < numSamples; i++)
        {
            double t = i / (double)numSamples;
            // A half-sine hump, reduced by up to 30 % toward the end so the tail is softer than
            // the attack.
            double env = Math.Sin(Math.PI * t) * (1.0 - t * 0.3);
            
            // Pitch rises linearly from 220 Hz to 660 Hz. On top of that, a ±65 Hz wobble repeats
            // 14 times over the whole duration.
            double mod = Math.Sin(2 * Math.PI * 14.0 * t) * 65.0; // Fast wobble
            double freq = 220.0 + (t * 440.0) + mod;
            double wave = Math.Sin(2 * Math.PI * freq * (i / (double)sampleRate)) * env * 0.8 * volume;
            samples[i] = (short)(wave * 32767);
        }
        return EncodeWav(samples, sampleRate);
    }

    private static byte[] GenerateSciFiSpark(int durationMs, int sampleRate, double volume)
    {
        int numSamples = (int)(sampleRate * (durationMs / 1000.0));
        short[] samples = new short[numSamples];

        for (int i = 0; i < numSamples; i++)
        {
            double t = i / (double)numSamples;
            // A fast exponential decay. At 30 % of the length the envelope is already e^-3, about
            // 5 %.
            double env = Math.Exp(-10.0 * t);
            
            double wave1 = Math.Sin(2 * Math.PI * 880.0 * (i / (double)sampleRate));
            // An octave above at 40 % weight.
            double wave2 = Math.Sin(2 * Math.PI * 1760.0 * (i / (double)sampleRate)) * 0.4;
            
            // Peaks can reach 1.4 × 0.85 = 1.19, so the clamp clips them at higher volumes.
            double val = (wave1 + wave2) * env * 0.85 * volume;
            samples[i] = (short)(Math.Clamp(val, -1.0, 1.0) * 32767);
        }
        return EncodeWav(samples, sampleRate);
    }

    private static byte[] GenerateBattleTaiko(int durationMs, int sampleRate, double volume)
    {
        int numSamples = (int)(sampleRate * (durationMs / 1000.0));
        short[] samples = new short[numSamples];

        for (int i = 0; i < numSamples; i++)
        {
            double t = i / (double)numSamples;
            double env = Math.Exp(-7.0 * t);
            
            // Pitch falls from 202 Hz (160 + 42) toward about 50 Hz (160 × e^-3 + 42) by the end.
            double freq = 160.0 * Math.Exp(-3.0 * t) + 42.0;
            double wave = Math.Sin(2 * Math.PI * freq * (i / (double)sampleRate));
            // A sub-octave at 40 % weight adds low body. With the main wave, peaks reach 1.4 × 0.9
            // = 1.26 before the clamp.
            double sub = Math.Sin(2 * Math.PI * (freq * 0.5) * (i / (double)sampleRate)) * 0.4;
            
            double val = (wave + sub) * env * 0.9 * volume;
            samples[i] = (short)(Math.Clamp(val, -1.0, 1.0) * 32767);
        }
        return EncodeWav(samples, sampleRate);
    }

    private static byte[] GenerateCelebrationArpeggio(int durationMs, int sampleRate, double volume)
    {
        int numSamples = (int)(sampleRate * (durationMs / 1000.0));
        short[] samples = new short[numSamples];
        double[] freqs = { 523.25, 659.25, 783.99, 1046.50 }; // C5, E5, G5, C6
        // Four equal notes. The same Math.Min rule below keeps leftover samples on the last note.
        int noteLen = numSamples / 4;

        for (int i = 0; i < numSamples; i++)
        {
            int noteIdx = Math.Min(3, i / noteLen);
            double freq = freqs[noteIdx];
            
            double noteT = (double)(i % noteLen) / noteLen;
            double env = Math.Sin(Math.PI * Math.Clamp(noteT, 0.0, 1.0));
            
            // The fundamental and octave weights sum to 1, so the peak is 0.85 × volume and the
            // clamp only acts as a guard.
            double wave = (Math.Sin(2 * Math.PI * freq * (i / (double)sampleRate)) * 0.7 +
                           Math.Sin(2 * Math.PI * (freq * 2) * (i / (double)sampleRate)) * 0.3) * env * 0.85 * volume;
            
            samples[i] = (short)(Math.Clamp(wave, -1.0, 1.0) * 32767);
        }
        return EncodeWav(samples, sampleRate);
    }

    private static byte[] GenerateTone(int durationMs, int sampleRate, double freqStart, double freqEnd, double amplitude)
    {
        int numSamples = (int)(sampleRate * (durationMs / 1000.0));
        short[] samples = new short[numSamples];

        for (int i = 0; i < numSamples; i++)
        {
            double time = i / (double)numSamples;
            // Frequency moves linearly from freqStart at the first sample to freqEnd at the last.
            double freq = freqStart + (freqEnd - freqStart) * time;
            // A half-sine envelope that is zero at both ends, so the tone starts and stops without
            // a jump.
            double env = Math.Sin(Math.PI * time);
            samples[i] = (short)((Math.Sin(2 * Math.PI * freq * (i / (double)sampleRate)) * env) * amplitude * 32767);
        }
        return EncodeWav(samples, sampleRate);
    }

    private static byte[] GenerateNoiseSweep(int durationMs, int sampleRate, double volume = 1.0)
    {
        int numSamples = (int)(sampleRate * (durationMs / 1000.0));
        short[] samples = new short[numSamples];
        // A fixed seed makes every call produce the same noise sequence, differing only by volume.
        var rnd = new Random(42);

        for (int i = 0; i < numSamples; i++)
        {
            double time = i / (double)numSamples;
            // A sine envelope fades the noise in and out, so it starts and ends without crackling.
            double smoothEnv = Math.Sin(Math.PI * time);
            // Uniform noise in ±0.25 × volume, shaped by the envelope.
            double noise = ((rnd.NextDouble() * 2.0) - 1.0) * smoothEnv * 0.25 * volume;
            samples[i] = (short)(noise * 32767);
        }
        return EncodeWav(samples, sampleRate);
    }

    private static byte[] EncodeWav(short[] samples, int sampleRate)
    {
        using var ms = new MemoryStream();
        using (var writer = new BinaryWriter(ms))
        {
            // Each 16-bit mono sample takes two bytes.
            int dataSize = samples.Length * 2;
            // The RIFF size counts everything after its own 8-byte header. The 4-byte WAVE tag,
            // the 24-byte fmt chunk and the 8-byte data header make 36, plus the sample bytes.
            int totalSize = 36 + dataSize;

            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(totalSize);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            // The fmt chunk has a 16-byte body: format 1 (uncompressed PCM), 1 channel, sample
            // rate, byte rate (rate × 2), block align 2 and 16 bits. Every field must match the
            // mono 16-bit samples. BinaryWriter writes each int as 4 and each short as 2
            // little-endian bytes, so the casts set the field widths.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(sampleRate);
            writer.Write(sampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);

            foreach (short s in samples) writer.Write(s);
        }
        // ToArray runs after the writer's block has flushed and closed the stream. MemoryStream
        // still returns its contents after it is closed.
        return ms.ToArray();
    }
}
