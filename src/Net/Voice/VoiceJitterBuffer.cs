using System;

namespace Husk.Net.Voice
{
    /// <summary>
    /// Holds one talker's decoded frames and hands them out in sequence order, as the speaker
    /// asks for samples. Frames arrive over the network early, late or not at all; this puts
    /// them back in order and plays silence where one is missing.
    ///
    /// It collects all but one of its frames before it starts (the spare slot soaks up a frame
    /// that arrives early), and stops again when it runs dry, so the next burst of speech is
    /// collected afresh. Push is called on the main thread and Read on the audio thread, so both
    /// take a lock.
    /// </summary>
    public class VoiceJitterBuffer
    {
        /// <summary>A frame this far behind the one playing is a talker who started counting
        /// again, not a late frame: 50 frames is one second.</summary>
        private const int NewStreamFrames = 50;

        private readonly int frameSamples;
        private readonly int capacity;
        private readonly int startAfter;
        private readonly float[][] slots;
        private readonly ushort[] sequences;
        private readonly bool[] filled;
        private readonly object gate = new object();

        private int held;        // frames in the slots
        private bool playing;
        private bool played;     // once true, next tells which frames are already late
        private ushort next;     // the frame being played
        private int readAt;      // samples of that frame already handed out
        private int waited;      // samples asked for while collecting

        public VoiceJitterBuffer(int frameSamples, int capacityFrames)
        {
            this.frameSamples = Math.Max(1, frameSamples);
            capacity = Math.Max(1, capacityFrames);
            startAfter = Math.Max(1, capacity - 1);
            slots = new float[capacity][];
            for (int i = 0; i < capacity; i++) slots[i] = new float[this.frameSamples];
            sequences = new ushort[capacity];
            filled = new bool[capacity];
        }

        /// <summary>
        /// One decoded frame. A frame already played (or passed over) is dropped, and one too far
        /// ahead pushes the oldest frames out so the buffer never falls behind the talker.
        /// </summary>
        public void Push(ushort sequence, float[] pcm)
        {
            if (pcm == null) return;
            lock (gate)
            {
                if (played)
                {
                    int ahead = (short)(sequence - next);
                    // Late. After the buffer has run dry, a frame far behind starts a new stream.
                    if (ahead < 0 && (playing || ahead > -NewStreamFrames)) return;
                    if (playing && ahead >= capacity) Skip((ushort)(sequence - capacity + 1));
                }
                int slot = sequence % capacity;
                if (filled[slot])
                {
                    // The same frame twice, or an older one than the slot holds: keep what is there.
                    if ((short)(sequence - sequences[slot]) <= 0) return;
                    held--;
                }
                int copy = Math.Min(frameSamples, pcm.Length);
                Array.Copy(pcm, slots[slot], copy);
                if (copy < frameSamples) Array.Clear(slots[slot], copy, frameSamples - copy);
                sequences[slot] = sequence;
                filled[slot] = true;
                held++;
                if (!playing && held >= startAfter) Begin();
            }
        }

        /// <summary>
        /// Fills <paramref name="count"/> samples of <paramref name="data"/> from
        /// <paramref name="offset"/>: frames in order, silence for a missing frame or while
        /// collecting. Returns how many of those samples came from real frames (0 is silence).
        /// </summary>
        public int Read(float[] data, int offset, int count)
        {
            int heard = 0;
            lock (gate)
            {
                int i = 0;
                while (i < count)
                {
                    if (!playing)
                    {
                        // A short burst that never fills the buffer still plays once it has
                        // waited as long as a full one would have.
                        if (held > 0)
                        {
                            waited += count - i;
                            if (waited >= startAfter * frameSamples) Begin();
                        }
                        if (!playing) { Array.Clear(data, offset + i, count - i); break; }
                    }
                    int slot = next % capacity;
                    bool have = filled[slot] && sequences[slot] == next;
                    if (!have && held == 0)
                    {
                        // Run dry: the talker stopped, or the network is behind.
                        playing = false;
                        waited = 0;
                        continue;
                    }
                    int take = Math.Min(count - i, frameSamples - readAt);
                    if (have)
                    {
                        Array.Copy(slots[slot], readAt, data, offset + i, take);
                        heard += take;
                    }
                    else Array.Clear(data, offset + i, take);
                    i += take;
                    readAt += take;
                    if (readAt >= frameSamples)
                    {
                        if (have) { filled[slot] = false; held--; }
                        next++;
                        readAt = 0;
                    }
                }
            }
            return heard;
        }

        // Starts playing at the oldest frame held.
        private void Begin()
        {
            bool any = false;
            ushort oldest = 0;
            for (int i = 0; i < capacity; i++)
            {
                if (!filled[i]) continue;
                if (!any || (short)(sequences[i] - oldest) < 0) oldest = sequences[i];
                any = true;
            }
            if (!any) return;
            next = oldest;
            readAt = 0;
            waited = 0;
            playing = true;
            played = true;
        }

        // Moves on to a later frame, dropping every frame before it.
        private void Skip(ushort to)
        {
            for (int i = 0; i < capacity; i++)
            {
                if (filled[i] && (short)(sequences[i] - to) < 0) { filled[i] = false; held--; }
            }
            next = to;
            readAt = 0;
        }
    }
}
