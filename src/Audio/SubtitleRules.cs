using UnityEngine;

namespace Husk.Audio
{
    // The subtitles' rules, kept pure so they can be checked: how a clip's name is matched, whether a sound is loud enough
    // to caption, where and how long a subtitle is shown.
    public static class SubtitleRules
    {
        // The quietest level that still gets a caption.
        public const float HeardFrom = 0.04f;
        // What each wall leaves of a sound's loudness.
        public const float WallLoss = 0.5f;
        public const int MaxLines = 3;

        public static readonly string[] SizeNames = { "Small", "Medium", "Large", "Very large" };
        /// <summary>
        /// Sizes is indexed alongside SizeNames, so both lists must keep the same length.
        /// </summary>
        static readonly float[] Sizes = { 0.8f, 1f, 1.25f, 1.55f };

        // A clip's name as it is matched: trimmed and lower case.
        public static string Key(string name)
        {
            return (name ?? "").Trim().ToLowerInvariant();
        }

        // A key without the take number at its end.
        public static string WithoutTake(string key)
        {
            // For example, "growl12" becomes "growl". A name made only of digits becomes "".
            int end = key.Length;
            while (end > 0 && char.IsDigit(key[end - 1])) end--;
            return key.Substring(0, end);
        }

        // The bottom of a subtitle that has to sit above another one.
        public static float StackBottom(float own, float otherTop, float gap)
        {
            return Mathf.Min(own, otherTop - gap);
        }

        // A subtitle's width kept clear of the HUD on both sides, but never narrower than `narrowest`.
        public static float ClearOfHud(float maxWidth, float screenWidth, float hudEnd, float margin, float narrowest)
        {
            if (hudEnd <= 0f) return maxWidth;
            // On a 1920 screen, with hudEnd 400, margin 20, maxWidth 1200 and narrowest 600, the
            // width is 1080. With hudEnd 800 the clear space is only 280, so narrowest wins and
            // the width is 600.
            return Mathf.Max(Mathf.Min(maxWidth, screenWidth - 2f * (hudEnd + margin)), Mathf.Min(maxWidth, narrowest));
        }

        public static float SizeScale(int size)
        {
            // An out-of-range size is clamped: -1 gives 0.8 and 9 gives 1.55.
            return Sizes[Mathf.Clamp(size, 0, Sizes.Length - 1)];
        }

        // How loud a sound is at the listener, from 0 to 1. A 3D sound falls off in a straight line between its near and
        // far distance and loses WallLoss for each wall; a 2D sound is heard at its own volume.
        public static float Loudness(float distance, int walls, float minDistance, float maxDistance, float volume, float spatial)
        {
            float level = 1f;
            // A spatial blend under one half counts as 2D, so distance and walls are ignored.
            if (spatial >= .5f)
            {
                if (distance >= maxDistance) return 0f;
                // With near 1 and far 11, a sound at 6 m is at 0.5, and one wall brings it to
                // 0.25. The Max keeps near equal to far from dividing by zero.
                if (distance > minDistance)
                    level = 1f - (distance - minDistance) / Mathf.Max(.01f, maxDistance - minDistance);
                if (walls > 0) level *= Mathf.Pow(WallLoss, walls);
            }
            return Mathf.Clamp01(volume) * level;
        }

        public static bool Heard(float loudness)
        {
            return loudness >= HeardFrom;
        }

        // Whether a sound is behind the listener, looking only across the ground.
        public static bool IsBehind(Vector3 facing, Vector3 toSound)
        {
            facing.y = 0f;
            toSound.y = 0f;
            // Straight up, straight down or zero vectors have no direction on the ground, so they
            // are never behind.
            if (facing.sqrMagnitude < 1e-6f || toSound.sqrMagnitude < 1e-6f) return false;
            // A sound has to be more than 110 degrees off the facing to count as behind, so one
            // off to the side is not.
            return Vector3.Angle(facing, toSound) > 110f;
        }

        // The part of a line shown at a time into its clip, or null.
        public static SubtitleTable.Part PartAt(SubtitleTable.Line line, float seconds)
        {
            if (line == null || line.parts == null) return null;
            // `at` is inclusive and `to` exclusive, so two parts that meet never both match, and
            // the first matching part wins.
            foreach (var part in line.parts)
                if (part != null && seconds >= part.at && seconds < part.to) return part;
            return null;
        }

        // The same for a clip that may be dubbed: by the dub's own times when every part has them, else by the English
        // times stretched to the dubbed clip's length.
        public static SubtitleTable.Part PartAt(SubtitleTable.Line line, float seconds, bool dubbed, float clipSeconds)
        {
            if (!dubbed || line == null || line.parts == null || line.parts.Length == 0) return PartAt(line, seconds);
            bool allTimed = true;
            // A single untimed part sends the whole line to the stretched English times.
            foreach (var part in line.parts)
                if (part == null || part.dubAt < 0f || part.dubTo <= part.dubAt) allTimed = false;
            if (allTimed)
            {
                foreach (var part in line.parts)
                    if (seconds >= part.dubAt && seconds < part.dubTo) return part;
                return null;
            }
            var last = line.parts[line.parts.Length - 1];
            // The English clip's length is taken as the last part's end plus two seconds. If the
            // last part ends at 4 s, that is 6 s. For a 9 s dub the stretch is 0.667, so 6 s into
            // the dub reads 4 s of English times.
            float englishSeconds = (last != null ? last.to : 0f) + 2f;
            // Clips of half a second or less are not stretched.
            float stretch = clipSeconds > .5f && englishSeconds > .5f ? englishSeconds / clipSeconds : 1f;
            return PartAt(line, seconds * stretch);
        }

        // How long a subtitle stays up: long enough to read and to hear the clip, between two and seven seconds.
        public static float ShowSeconds(string text, float clipSeconds)
        {
            // "Don't go." has 9 characters: 1.2 + 9 / 16 gives about 1.76. A 1.2 s clip gives 1.6.
            // The larger is raised to the 2 s floor. Text of 120 characters would give 8.7 and is
            // cut to 7.
            return Mathf.Clamp(Mathf.Max(1.2f + (text ?? "").Length / 16f, clipSeconds + .4f), 2f, 7f);
        }

        // A caption in square brackets, unless it already starts with one.
        public static string Bracketed(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) return "";
            // Only the opening bracket is checked, so "[a" is returned as it is.
            if (!text.StartsWith("[")) return "[" + text + "]";
            return text;
        }
    }
}
