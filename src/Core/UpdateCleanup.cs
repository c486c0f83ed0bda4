using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Husk.Core
{

    /// <summary>
    /// Keeps the player's HUSK folder clean across updates. Every version writes
    /// a list of the files it has; the updater compares the old list against the one
    /// the new version ships and deletes what is gone.
    /// </summary>
    public static class UpdateCleanup
    {
        public const string ListName = "husk-files.txt";
        public const string PlayersMusic = "PlayerRadio";

        /// <summary>
        /// The folders that are HUSK's own code and assets. Anything in them that the new
        /// version does not ship may be removed.
        /// </summary>
        public static readonly string[] OwnFolders = { "HUSK_Data", "MonoBleedingEdge" };

        /// <summary>
        /// Paths are case-insensitive, as they are on Windows.
        /// </summary>
        static readonly StringComparer Same = StringComparer.OrdinalIgnoreCase;

        public static string Normalize(string path)
        {
            // Trims whitespace, including a '\r' left by CRLF lists, and a byte order mark, then
            // uses forward slashes: " .\HUSK_Data\a.dll" becomes "HUSK_Data/a.dll".
            string p = (path ?? "").Trim().Trim('\uFEFF').Replace('\\', '/');
            while (p.StartsWith("./")) p = p.Substring(2);
            return p;
        }

        public static List<string> Parse(string text)
        {
            var files = new List<string>();
            string[] lines = (text ?? "").Split('\n');
            foreach (string line in lines)
            {
                string p = Normalize(line);
                // Blank lines and lines starting with '#' are skipped, so the header that Write
                // puts on the list never comes back as a path.
                if (p.Length == 0 || p.StartsWith("#")) continue;
                files.Add(p);
            }
            return files;
        }

        public static string Write(IEnumerable<string> paths)
        {
            var sb = new StringBuilder();
            sb.Append("# The files of this version of HUSK. The updater uses this list to delete the files an update\n");
            sb.Append("# no longer needs; nothing else in this folder is ever touched. Safe to leave alone.\n");
            // Names that differ only in case are kept once, and the sort means the same set always
            // writes the same text.
            foreach (string p in paths.Select(Normalize).Where(p => p.Length > 0)
                .Distinct(Same).OrderBy(p => p, Same))
                sb.Append(p).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// A path from a list the player can edit, accepted only if it is a plain relative
        /// path inside the game folder, free of characters a script could misread, and not
        /// in the player's music folder.
        /// </summary>
        public static bool IsSafe(string path)
        {
            string p = Normalize(path);
            // Absolute paths and anything with a drive letter or a colon are refused.
            if (p.Length == 0 || p.StartsWith("/") || p.Contains(":")) return false;
            foreach (char c in p)
                if (c < 0x20 || c > 0x7E) return false;
            // These are characters that a batch script reads as quoting, variables, escapes,
            // redirection or wildcards.
            if (new[] { '"', '%', '!', '^', '&', '|', '<', '>', '*', '?' }.Any(c => p.IndexOf(c) >= 0)) return false;
            string[] parts = p.Split('/');
            // Empty segments from "a//b" or a trailing slash, "." and ".." are refused, so a path
            // cannot climb out of the game folder.
            if (parts.Any(part => part.Length == 0 || part == "." || part == ".." || part.StartsWith(";"))) return false;
            // Only the first segment is checked. "playerradio/x.mp3" is refused, but
            // "HUSK_Data/PlayerRadio/x" is not.
            if (Same.Equals(parts[0], PlayersMusic)) return false;
            return true;
        }

        /// <summary>
        /// Everything in <paramref name="installed"/> that the old list knew about or that
        /// lies in one of our own folders, and that the new version no longer ships.
        /// Nothing at all when the new list is empty.
        /// </summary>
        public static List<string> FilesToRemove(IEnumerable<string> installed,
            IEnumerable<string> oldList, IEnumerable<string> newFiles)
        {
            HashSet<string> keep = new HashSet<string>(
                (newFiles ?? Enumerable.Empty<string>()).Select(Normalize), Same);
            // A missing or unreadable new list would otherwise mark every installed file for
            // deletion.
            if (keep.Count == 0)
                return new List<string>();

            HashSet<string> olds = new HashSet<string>(
                (oldList ?? Enumerable.Empty<string>()).Select(Normalize), Same);
            return installed
                .Select(Normalize)
                .Where(f => (olds.Contains(f) || InOwnFolder(f)) && IsSafe(f) && !keep.Contains(f))
                .Distinct(Same)
                .OrderBy(f => f, Same)
                .ToList();
        }

        static bool InOwnFolder(string path)
        {
            // The added "/" keeps "HUSK_Data_old/x" from counting as inside "HUSK_Data".
            return OwnFolders.Any(own => Normalize(path).StartsWith(own + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Folders holding removed files that the new version has no file under, deepest
        /// first.
        /// </summary>
        public static List<string> FoldersToRemove(IEnumerable<string> removedFiles, IEnumerable<string> newFiles)
        {
            var keep = new HashSet<string>(Same);
            // Every ancestor of a shipped file is kept. "HUSK_Data/Managed/a.dll" keeps both
            // "HUSK_Data/Managed" and "HUSK_Data".
            foreach (string f in newFiles.Select(Normalize))
                for (string d = Parent(f); d != null; d = Parent(d))
                    keep.Add(d);

            var candidates = new HashSet<string>(Same);
            foreach (string f in removedFiles.Select(Normalize))
                for (string d = Parent(f); d != null; d = Parent(d))
                    if (!keep.Contains(d) && IsSafe(d)) candidates.Add(d);

            // Deepest first, so a child folder goes before its parent. Equal depths are sorted by
            // name for a stable order.
            return candidates
                .OrderByDescending(d => d.Count(c => c == '/'))
                .ThenBy(d => d, Same)
                .ToList();
        }

        static string Parent(string path)
        {
            int i = path.LastIndexOf('/');
            // A top-level path has no parent. Returning null ends the walk-up loops.
            return i <= 0 ? null : path.Substring(0, i);
        }

        /// <summary>
        /// The safe paths of <paramref name="oldList"/> that exist in the game folder, plus
        /// every file in our own folders.
        /// </summary>
        public static List<string> Installed(string gameFolder, IEnumerable<string> oldList)
        {
            var files = new List<string>();
            foreach (string p in oldList ?? Enumerable.Empty<string>())
                if (IsSafe(p) && File.Exists(Path.Combine(gameFolder, p.Replace('/', Path.DirectorySeparatorChar))))
                    files.Add(Normalize(p));
            foreach (string own in OwnFolders)
                files.AddRange(FilesUnder(Path.Combine(gameFolder, own), gameFolder));
            return files;
        }

        public static List<string> FilesUnder(string folder, string relativeTo)
        {
            var files = new List<string>();
            if (!Directory.Exists(folder)) return files;
            // The separator is trimmed and then added back, so "C:\Game" and "C:\Game\" give the
            // same prefix, and "C:\Games\x" does not match it.
            string prefix = Path.GetFullPath(relativeTo).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            foreach (string path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                string full = Path.GetFullPath(path);
                if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    files.Add(Normalize(full.Substring(prefix.Length)));
            }
            return files;
        }

        /// <summary>CRLF, so `for /f` reads every path up to the last one intact.</summary>
        public static string ForScript(IEnumerable<string> paths)
        {
            var sb = new StringBuilder();
            foreach (string p in paths)
                sb.Append(Normalize(p).Replace('/', '\\')).Append("\r\n");
            return sb.ToString();
        }
    }
}
