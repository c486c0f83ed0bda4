using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Husk.Items
{
    /// <summary>
    /// The radio's own music, from a folder next to the game: every file of a kind in <see cref="Kinds"/>,
    /// in name order. No file, no music.
    /// </summary>
    public static class RadioSongs
    {
        /// <summary>The name of the folder the radio plays from, next to the game's data folder.</summary>
        public const string FolderName = "PlayerRadio";

        /// <summary>The file kinds the radio plays.</summary>
        private static readonly string[] Kinds = { ".wav", ".ogg", ".mp3" };

        /// <summary>The song folder, absolute.</summary>
        public static string Folder => Path.GetFullPath(
            Path.Combine(Application.dataPath, "..", FolderName));

        /// <summary>The songs that can be played in a folder, in name order. Missing folder: none.</summary>
        public static List<string> FindIn(string folder)
        {
            var songs = new List<string>();
            // An empty path or a missing folder gives an empty list.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return songs;
            }
            // Only files directly in the folder are read. Subfolders are not searched.
            foreach (string file in Directory.GetFiles(folder))
            {
                // Extensions are lowercased, so ".MP3" counts as well as ".mp3".
                if (Array.IndexOf(Kinds, Path.GetExtension(file).ToLowerInvariant()) >= 0)
                {
                    songs.Add(file);
                }
            }
            // An ordinal, case-blind sort gives the same order on every machine whatever its
            // culture. Track numbers are positions in this list.
            songs.Sort(StringComparer.OrdinalIgnoreCase);
            return songs;
        }

        /// <summary>The song's name: the file name without its extension.</summary>
        public static string Title(string file) => Path.GetFileNameWithoutExtension(file);

        /// <summary>
        /// A song read off disk as a clip named like the file; null when it cannot be read or is empty.
        /// </summary>
        public static IEnumerator Load(string file, Action<AudioClip> done)
        {
            AudioType kind;
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".wav":
                    kind = AudioType.WAV;
                    break;
                case ".ogg":
                    kind = AudioType.OGGVORBIS;
                    break;
                case ".mp3":
                    kind = AudioType.MPEG;
                    break;
                default:
                    kind = AudioType.UNKNOWN;
                    break;
            }
            // AbsoluteUri turns a local path into a file URI and escapes characters such as
            // spaces.
            using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, kind))
            {
                yield return request.SendWebRequest();
                AudioClip clip = null;
                if (request.result == UnityWebRequest.Result.Success)
                {
                    // GetContent can throw on data it cannot decode. Catching it means done is
                    // still called.
                    try
                    {
                        clip = DownloadHandlerAudioClip.GetContent(request);
                    }
                    catch (Exception error)
                    {
                        Debug.LogWarning("Radio: could not read " + Title(file) + ": " + error.Message);
                    }
                }
                else
                {
                    Debug.LogWarning("Radio: could not read " + Title(file) + ": " + request.error);
                }
                if (clip != null)
                {
                    clip.name = Title(file);
                }
                // done is called once in every case: with the clip, or with null when reading
                // failed or the clip is empty.
                done(clip != null && clip.length > 0f ? clip : null);
            }
        }
    }
}
