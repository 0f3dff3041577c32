using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Alarm
{
    // The alarm sounds. They're synthesized once, at first use, into 16-bit PCM wave files that are then
    // played from memory — so plugging the charger in always makes exactly the same sound, with nothing
    // to ship and nothing that can go missing. Each sound is one or two notes; "+" is when the charger
    // is connected (rising) and "-" when it comes out (falling). "windows" plays the
    // shell's own notification sound instead, which is the most familiar thing of all.
    internal static class Sounds
    {
        /// <summary>
        /// Samples per second, used both for note timing and in the wave header; the bell's 2.2 s
        /// buffer is 44100 × 2.2 = 97020 samples.
        /// </summary>
        private const int Rate = 44100;
        /// <summary>
        /// Unmanaged copies of each wave, kept for the life of the process because asynchronous
        /// in-memory playback goes on reading the buffer after PlaySound returns.
        /// </summary>
        private static readonly Dictionary<string, IntPtr> cache = new Dictionary<string, IntPtr>();

        public static void Play(string name, bool rising)
        {
            try
            {
                if (name == "windows")
                {
                    // SND_NODEFAULT stops Windows from substituting its default beep when the
                    // alias is missing; the call then returns false and the asterisk sound plays
                    // instead.
                    if (!NativeMethods.PlaySoundAlias("Notification.Default", IntPtr.Zero, NativeMethods.SND_ALIAS | NativeMethods.SND_ASYNC | NativeMethods.SND_NODEFAULT))
                    {
                        System.Media.SystemSounds.Asterisk.Play();
                    }
                    return;
                }
                // A null name shares the "chime" entries; Wave also treats null as the default
                // chime, so the sound is the same.
                string key = (name ?? "chime") + (rising ? "+" : "-");
                IntPtr p;
                if (!cache.TryGetValue(key, out p))
                {
                    byte[] wav = Wave(name, rising);
                    p = Marshal.AllocHGlobal(wav.Length);
                    Marshal.Copy(wav, 0, p, wav.Length);
                    cache[key] = p;
                }
                // Returns at once; starting another sound cuts off the one still playing.
                NativeMethods.PlaySoundMemory(p, IntPtr.Zero, NativeMethods.SND_ASYNC | NativeMethods.SND_NODEFAULT | NativeMethods.SND_MEMORY);
            }
            catch (Exception ex)
            {
                KitProgram.LogError(ex);
            }
        }

        public static void Stop()
        {
            // A null sound stops whatever is playing; a missing winmm entry point is ignored so
            // Stop is always safe to call.
            try { NativeMethods.PlaySoundMemory(IntPtr.Zero, IntPtr.Zero, 0); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        public static byte[] Wave(string name, bool rising)
        {
            double[] buf;
            switch (name)
            {
                case "bell":
                    buf = new double[(int)(Rate * 2.2)];
                    Note(buf, 0, rising ? 783.99 : 659.25, 1.0, 0.85, new double[] { 1, 2, 2.76, 5.4 }, new double[] { 1, 0.42, 0.3, 0.1 });
                    break;
                case "ping":
                    buf = new double[(int)(Rate * 0.75)];
                    Note(buf, 0.00, rising ? 1318.5 : 1568.0, 1.0, 0.11, new double[] { 1, 2 }, new double[] { 1, 0.10 });
                    Note(buf, 0.15, rising ? 1568.0 : 1318.5, 0.85, 0.13, new double[] { 1, 2 }, new double[] { 1, 0.10 });
                    break;
                default:  // "chime" and anything we don't know: a plain two-note chime
                    buf = new double[(int)(Rate * 1.4)];
                    Note(buf, 0.00, rising ? 783.99 : 1046.5, 1.0, 0.34, new double[] { 1, 2, 3 }, new double[] { 1, 0.26, 0.07 });
                    Note(buf, 0.23, rising ? 1046.5 : 783.99, 0.9, 0.42, new double[] { 1, 2, 3 }, new double[] { 1, 0.26, 0.07 });
                    break;
            }
            return ToWav(buf, 0.30);
        }

        // One note: a pluck that swells in a few milliseconds, then dies away exponentially. A few
        // quieter partials above the pitch, each fading faster than the last, keep it from sounding
        // like a laboratory test tone.
        private static void Note(double[] buf, double startSec, double freq, double amp, double tau, double[] partials, double[] amps)
        {
            // Notes may start part-way into the buffer, e.g. 0.23 s is sample 10143, and are cut
            // off at the buffer's end.
            int s0 = (int)(startSec * Rate);
            for (int n = s0; n < buf.Length; n++)
            {
                double t = (n - s0) / (double)Rate;
                // A 6 ms linear attack, so at 3 ms the envelope is about 0.5 before decay.
                double env = Math.Min(1.0, t / 0.006) * Math.Exp(-t / tau);
                // The 50 ms guard keeps the first attack samples from ending the note; with tau
                // 0.34 the envelope only reaches 0.0001 near 3.13 s.
                if (env < 0.0001 && t > 0.05) break;
                double v = 0;
                for (int k = 0; k < partials.Length; k++)
                {
                    // Partial k fades an extra e^(-3kt), so the fundamental (k = 0) lasts longest.
                    v += amps[k] * Math.Sin(2 * Math.PI * freq * partials[k] * t) * Math.Exp(-t * k * 3.0);
                }
                // Overlapping notes add, so the sum can pass 1; ToWav rescales it.
                buf[n] += amp * env * v;
            }
        }

        private static byte[] ToWav(double[] buf, double peak)
        {
            // Starting above zero keeps an all-silent buffer from dividing by zero.
            double max = 1e-9;
            foreach (double v in buf) max = Math.Max(max, Math.Abs(v));
            // 882 samples, faded linearly to zero.
            int fade = (int)(0.02 * Rate);   // hide the click when a wave file ends mid-cycle
            using (MemoryStream ms = new MemoryStream(44 + buf.Length * 2))
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(new[] { 'R', 'I', 'F', 'F' });
                // RIFF size is the file length minus 8: the 44-byte header less 8 is 36, plus the
                // data bytes.
                w.Write(36 + buf.Length * 2);
                w.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
                w.Write(16);
                w.Write((short)1);        // PCM
                w.Write((short)1);        // mono
                w.Write(Rate);
                w.Write(Rate * 2);        // bytes per second
                w.Write((short)2);        // block align
                w.Write((short)16);       // bits per sample
                w.Write(new[] { 'd', 'a', 't', 'a' });
                w.Write(buf.Length * 2);
                for (int n = 0; n < buf.Length; n++)
                {
                    double gain = n >= buf.Length - fade ? (buf.Length - n) / (double)fade : 1.0;
                    // The loudest sample lands at ±round(0.30 × 32767) = ±9830, whatever the note
                    // amplitudes.
                    w.Write((short)Math.Round(buf[n] / max * peak * gain * 32767));
                }
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
