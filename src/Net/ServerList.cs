using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Husk.Net
{
    /// <summary>A server that can be joined from the list.</summary>
    [Serializable]
    public class ServerEntry
    {
        public string name;
        public string address;
        public string note;
    }

    /// <summary>
    /// The list of servers, fetched once per session from a file on the site, so editing that file
    /// changes every player's list without rebuilding the program.
    /// </summary>
    public static class ServerList
    {
        public const string FileName = "servers.json";

        /// <summary>
        /// Non-null only while a fetch is running.
        /// </summary>
        static UnityWebRequest request;

        /// <summary>Forgotten between play sessions.</summary>
        static List<ServerEntry> servers = new List<ServerEntry>();
        public static IReadOnlyList<ServerEntry> Servers => servers;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            servers = new List<ServerEntry>();
            request = null;
        }

        [Serializable]
        private class File { public List<ServerEntry> servers = new List<ServerEntry>(); }

        /// <summary>Unreadable text parses to nothing, and an entry without an address is skipped.</summary>
        public static List<ServerEntry> Parse(string json)
        {
            var list = new List<ServerEntry>();
            if (string.IsNullOrWhiteSpace(json)) return list;
            File file;
            // JsonUtility throws ArgumentException on text it cannot parse.
            try { file = JsonUtility.FromJson<File>(json); }
            catch (ArgumentException) { return list; }
            if (file == null || file.servers == null) return list;
            foreach (var s in file.servers)
            {
                if (s == null || string.IsNullOrWhiteSpace(s.address)) continue;
                // The address is trimmed first, so a missing name falls back to the trimmed
                // address.
                s.address = s.address.Trim();
                // A server with no name of its own is shown by its address.
                if (string.IsNullOrWhiteSpace(s.name)) s.name = s.address;
                // The note is never null, so callers need not check it.
                if (s.note == null) s.note = "";
                list.Add(s);
            }
            return list;
        }

        public static void Fetch(string siteUrl = "https://husk.dalvodor.com/")
        {
            if (request != null) return;   // a request is already running
            request = UnityWebRequest.Get(siteUrl + FileName);
            request.timeout = 10;          // a listing that never answers should not hold the program up
            request.SendWebRequest().completed += _ =>
            {
                // A failed request is never read, which leaves the list exactly as it was.
                if (request == null) return;
                // A success replaces the whole list, even with an empty one.
                if (request.result == UnityWebRequest.Result.Success) servers = Parse(request.downloadHandler.text);
                request.Dispose();
                // Cleared so a later call to Fetch can run again.
                request = null;
            };
        }
    }
}
