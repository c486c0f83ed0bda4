using System;
using System.Collections.Generic;
using UnityEngine;

namespace Husk.Net.Voice
{
    /// <summary>
    /// The one microphone the game records from, shared by voice capture and the settings'
    /// microphone test so the two never open the device twice.
    ///
    /// Records into a one-second looping clip and hands out what was recorded since the last
    /// read as 20 ms frames at 16000 Hz, whatever rate the device itself runs at.
    /// </summary>
    public class VoiceMicrophone
    {
        public const int SampleRate = 16000;
        public const int FrameSamples = 320;
        private const int ClipSeconds = 1;
        /// <summary>A microphone that has recorded nothing this long after starting is reported.</summary>
        private const float SilentSeconds = 2f;
        /// <summary>After a failed start, the same device is not tried again for this long, so a
        /// caller asking every frame does not flood the log.</summary>
        private const float RetrySeconds = 2f;

        private static VoiceMicrophone shared;

        /// <summary>The shared microphone, made on first use.</summary>
        public static VoiceMicrophone Shared { get { return shared ?? (shared = new VoiceMicrophone()); } }

        /// <summary>Statics outlive entering Play when domain reload is off.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { shared = null; }

        /// <summary>Every recording device's name; empty where there is none, or where the
        /// platform has no microphones at all.</summary>
        public static string[] Devices
        {
            get
            {
                try { return Microphone.devices ?? new string[0]; }
                catch (Exception) { return new string[0]; }
            }
        }

        private AudioClip clip;
        private string device;          // the name Unity was given; null is the default device
        private string asked = "";      // the name the caller asked for; "" is the default
        private int chunk;              // the device's samples in 20 ms
        private int readAt;             // where in the clip the next frame starts
        private float[] raw;
        private float startedAt;
        private float failedAt = -99f;
        private bool moved;             // the recording position has moved at least once
        private float level;
        private string problem = "";

        public bool Running { get { return clip != null; } }

        /// <summary>What is wrong with the microphone as a Texts key, or "" when nothing is.</summary>
        public string Problem { get { return problem; } }

        /// <summary>The loudness (RMS, 0 to 1) of the newest frame read; 0 while stopped.</summary>
        public float Level { get { return level; } }

        /// <summary>
        /// Starts recording from the named device ("" for the default). Asking again for the
        /// device already running does nothing; asking for another restarts on it. A stored
        /// device that is no longer attached falls back to the default.
        /// </summary>
        public void Start(string name)
        {
            name = name ?? "";
            if (Running && name == asked) return;
            if (!Running && problem.Length > 0 && name == asked && Time.unscaledTime - failedAt < RetrySeconds) return;
            if (Running) Stop();
            asked = name;
            problem = "";
            string[] devices = Devices;
            if (devices.Length == 0) { Fail("No microphone found"); return; }
            device = name.Length > 0 && Array.IndexOf(devices, name) >= 0 ? name : null;

            Microphone.GetDeviceCaps(device, out int min, out int max);
            int frequency = SampleRate;
            // 0 and 0 mean the device takes any rate.
            if (min > 0 && frequency < min) frequency = min;
            if (max > 0 && frequency > max) frequency = max;
            clip = Microphone.Start(device, true, ClipSeconds, frequency);
            if (clip == null) { Fail("The microphone could not be started"); return; }
            chunk = Math.Max(1, clip.frequency / 50);
            raw = new float[chunk];
            readAt = 0;
            moved = false;
            level = 0f;
            startedAt = Time.unscaledTime;
        }

        public void Stop()
        {
            if (clip != null) Microphone.End(device);
            clip = null;
            level = 0f;
            problem = "";
            asked = "";
        }

        /// <summary>
        /// Adds every whole frame recorded since the last read to <paramref name="frames"/> and
        /// returns how many. Nothing while stopped. A reader more than half a second behind
        /// skips to the newest sound rather than playing old speech late.
        /// </summary>
        public int ReadFrames(List<float[]> frames)
        {
            if (clip == null || frames == null) return 0;
            // An unplugged device stops recording on its own.
            if (!Microphone.IsRecording(device))
            {
                string name = asked;
                Stop();
                asked = name;
                Fail("The microphone stopped");
                return 0;
            }
            int position = Microphone.GetPosition(device);
            if (position != 0) moved = true;
            if (!moved)
            {
                // Recording but never a sample: most often the system's privacy settings.
                if (Time.unscaledTime - startedAt > SilentSeconds) problem = "The microphone sends nothing";
                return 0;
            }
            problem = "";
            int total = clip.samples;
            int ready = (position - readAt + total) % total;
            if (ready > total / 2) { readAt = position; return 0; }
            int added = 0;
            while (ready >= chunk)
            {
                ReadRaw(total);
                readAt = (readAt + chunk) % total;
                ready -= chunk;
                float[] frame = Resample(raw);
                level = Rms(frame);
                frames.Add(frame);
                added++;
            }
            return added;
        }

        /// <summary>The root mean square of a frame: 0 for silence, about 0.7 for a full-scale tone.</summary>
        public static float Rms(float[] frame)
        {
            if (frame == null || frame.Length == 0) return 0f;
            double sum = 0;
            for (int i = 0; i < frame.Length; i++) sum += frame[i] * frame[i];
            return (float)Math.Sqrt(sum / frame.Length);
        }

        private void Fail(string why)
        {
            problem = why;
            failedAt = Time.unscaledTime;
            clip = null;
        }

        // One chunk from readAt, in two pieces when it runs over the end of the clip.
        private void ReadRaw(int total)
        {
            if (readAt + chunk <= total) { clip.GetData(raw, readAt); return; }
            float[] first = new float[total - readAt];
            float[] second = new float[chunk - first.Length];
            clip.GetData(first, readAt);
            clip.GetData(second, 0);
            Array.Copy(first, raw, first.Length);
            Array.Copy(second, 0, raw, first.Length, second.Length);
        }

        // 20 ms at the device's rate into 20 ms at 16000 Hz: averaged down, or interpolated up.
        private static float[] Resample(float[] from)
        {
            float[] to = new float[FrameSamples];
            if (from.Length == FrameSamples) { Array.Copy(from, to, FrameSamples); return to; }
            double ratio = from.Length / (double)FrameSamples;
            for (int i = 0; i < FrameSamples; i++)
            {
                if (ratio > 1)
                {
                    int a = (int)(i * ratio), b = Math.Max(a + 1, Math.Min(from.Length, (int)((i + 1) * ratio)));
                    float sum = 0f;
                    for (int j = a; j < b; j++) sum += from[j];
                    to[i] = sum / (b - a);
                }
                else
                {
                    double at = i * ratio;
                    int j = (int)at;
                    float t = (float)(at - j);
                    to[i] = from[j] + (from[Math.Min(j + 1, from.Length - 1)] - from[j]) * t;
                }
            }
            return to;
        }
    }
}
