using System.Collections.Generic;
using UnityEngine;

namespace Husk.Items
{
    /// <summary>
    /// The radio's own music: a list of tracks played in order, round and round. It keeps track of which
    /// song plays and where in it; loading and playing the sound is left to the caller. A song that cannot
    /// be played is passed over for good instead of blocking the ones after it.
    /// </summary>
    public class RadioPlaylist
    {
        /// <summary>
        /// How far into a song the back button plays it from the start instead of the one before.
        /// </summary>
        public const float RestartWindow = 3f;

        private readonly int trackCount;
        /// <summary>
        /// Holds indexes of tracks that failed to load. Only the current track is ever added, so
        /// the count never exceeds trackCount.
        /// </summary>
        private readonly HashSet<int> broken = new HashSet<int>();

        /// <summary>How long the current track is; negative while it has not been loaded.</summary>
        public float Length { get; private set; } = -1f;

        public RadioPlaylist(int trackCount)
        {
            // A negative count becomes zero, which leaves HasSongs false, so every call that needs
            // a song does nothing.
            this.trackCount = trackCount < 0 ? 0 : trackCount;
        }

        /// <summary>How many tracks there are, including the ones that turned out unreadable.</summary>
        public int TrackCount => trackCount;

        /// <summary>True when at least one track can be played.</summary>
        public bool HasSongs => trackCount > broken.Count;

        /// <summary>The current track. Meaningless while HasSongs is false.</summary>
        public int Track { get; private set; }

        /// <summary>Where in the track, in seconds. A song that runs out starts the next one.</summary>
        public float Position { get; private set; }

        /// <summary>Whether the music plays, is paused or stopped.</summary>
        public RadioState State { get; private set; }

        /// <summary>True while the current track's length is not known yet.</summary>
        public bool Waiting => Length < 0f;

        /// <summary>Start playing, when there is anything to play.</summary>
        public void Play()
        {
            if (HasSongs)
            {
                State = RadioState.Playing;
            }
        }

        /// <summary>Stop it where it is.</summary>
        public void Pause()
        {
            if (State == RadioState.Playing)
            {
                State = RadioState.Paused;
            }
        }

        /// <summary>Stop and go back to the beginning of the track.</summary>
        public void Stop()
        {
            State = RadioState.Stopped;
            Position = 0f;
        }

        /// <summary>On to the next song that can be played; past the last one it starts again from the first.</summary>
        public void Next() => GoTo(Step(Track, +1));

        /// <summary>The back button: more than <see cref="RestartWindow"/> seconds in, the song starts over;
        /// otherwise the song before it that can be played, the first going back to the last.</summary>
        public void Previous()
        {
            // At 2.5 s the back button goes to the track before. At 4 s it restarts the same
            // track.
            if (Position > RestartWindow)
            {
                Position = 0f;
                return;
            }
            GoTo(Step(Track, -1));
        }

        /// <summary>Let time pass. While playing the song moves on with time; wind adds that many seconds of
        /// song per second on top (negative winds back), also while not playing. A song that runs out starts
        /// the next one.</summary>
        public void Tick(float seconds, float wind = 0f)
        {
            // While Length is still -1, Position >= Length would always hold and skip every song,
            // so time waits until the length is known.
            if (!HasSongs || Waiting || seconds <= 0f)
            {
                return;
            }
            // Winding works in every state. While playing, wind 10 over 0.1 s moves the song 1.1
            // s.
            float delta = wind * seconds;
            if (State == RadioState.Playing)
            {
                delta += seconds;
            }
            if (delta == 0f)
            {
                return;
            }
            Position += delta;
            if (Position < 0f)
            {
                Position = 0f;
            }
            // The seconds that run past the end are dropped, and the next track starts at zero.
            // When no other track can be played, the same track restarts.
            if (Position >= Length)
            {
                GoTo(Step(Track, 1));
            }
        }

        /// <summary>A song's length, once it is loaded. A song that cannot be played (length zero or less)
        /// is taken out for good and the next one begins; an answer for a song the playlist has moved away
        /// from is ignored.</summary>
        public void SongLoaded(int track, float length)
        {
            // Answers come back later than the request, so one for a track the playlist has left
            // is dropped.
            if (track != Track)
            {
                return;
            }
            if (length > 0f)
            {
                Length = length;
                // A position set beyond the real length, for example from Set, starts the song
                // over.
                if (Position > length)
                {
                    Position = 0f;
                }
                return;
            }
            broken.Add(track);
            if (!HasSongs)
            {
                // When every track has failed, the music stops and Play is ignored from then on.
                Stop();
                return;
            }
            GoTo(Step(Track, +1));
        }

        /// <summary>Line the position up with another clock, within the current track.</summary>
        public void Correct(float position)
        {
            if (Waiting)
            {
                return;
            }
            // Clamps to 0..Length. Example: with Length 180, a position of 200 becomes 180, which
            // Tick then treats as the end of the song.
            Position = position < 0f ? 0f : position > Length ? Length : position;
        }

        /// <summary>Set everything at once: which track plays, where in it and in what state. A track out
        /// of range becomes the first; a new track must be loaded again before it moves on.</summary>
        public void Set(int track, float position, RadioState state)
        {
            if (!HasSongs)
            {
                return;
            }
            // An out-of-range track becomes track 0, whether or not track 0 is marked broken.
            if (track < 0 || track >= trackCount)
            {
                track = 0;
            }
            // Setting the same track keeps its known length, so it keeps playing without a new
            // load.
            if (track != Track)
            {
                Track = track;
                Length = -1f;
            }
            // The position is not clamped to Length here. A later Tick or SongLoaded deals with a
            // position past the end.
            Position = position < 0f ? 0f : position;
            State = state;
        }

        private void GoTo(int track)
        {
            if (!HasSongs)
            {
                return;
            }
            // Moving to the same track keeps Length, so a one-song list does not wait for a
            // reload.
            if (track != Track)
            {
                Length = -1f;
            }
            Track = track;
            Position = 0f;
        }

        /// <summary>The next track that can be played in that direction, wrapping round; the track itself
        /// when no other can be played.</summary>
        private int Step(int from, int direction)
        {
            for (int step = 1; step <= trackCount; step++)
            {
                // The double modulo keeps negative steps in range. From 0 going back with 5 tracks
                // gives (-1 % 5 + 5) % 5 = 4.
                int track = ((from + (direction * step)) % trackCount + trackCount) % trackCount;
                if (!broken.Contains(track))
                {
                    return track;
                }
            }
            // The loop's last step lands on from itself, so this is reached only when every track
            // is broken.
            return from;
        }
    }
}
