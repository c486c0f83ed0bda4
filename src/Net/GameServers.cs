using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Husk.Core;

namespace Husk.Net
{
    /// <summary>One game somebody has hosted on the small server, in the list and asking to be joined</summary>
    [Serializable]
    public class GameEntry
    {
        public string id = "";
        /// <summary>what it calls itself. The same cleaning is run here over anything read back out.</summary>
        public string name = "";
        public int players;
        public int maxPlayers = LobbyRules.MaxPlayers;
        public bool locked;
        public string state = "starting";
        public string version = "";
        public int port;
        public int ageSeconds;
    }

    /// <summary>
    /// Everything the server list panel needs that is not drawing: parsing what the website's server sent back, the same
    /// for answering a request to host, the words put around what is found, and deciding whether a game is worth offering
    /// a join button for, so these can be checked in a test without ever sending anything.
    /// </summary>
    public static class GameServers
    {
        /// <summary>The shape of the answer to a request for the list: what is free and the games in it.</summary>
        [Serializable]
        public class ListAnswer
        {
            public bool ok;
            public int free;
            public int max = 2;
            public string host = "";
            public List<GameEntry> games = new List<GameEntry>();
            public string version = "";
            public string error = "";
            public string message = "";
        }

        /// <summary>The shape of the answer to a request to host, or nothing where the website's server said no</summary>
        [Serializable]
        public class CreateAnswer
        {
            public bool ok;
            public GameEntry game;
            public string error = "";
            public string message = "";
            public string version = "";
            public string host = "";
        }

        /// <summary>Where the list is asked for.</summary>
        public const string ListPath = "api/servers";
        /// <summary>Where a game is asked to be started.</summary>
        public const string CreatePath = "api/servers/create";

        /// <summary>How long a game's name can be</summary>
        public const int NameMax = 24;
        /// <summary>The longest password allowed</summary>
        public const int PasswordMax = 32;
        /// <summary>How long between asks for the list.</summary>
        public const float RefreshSeconds = 4f;
        /// <summary>Where the games are, unless something says otherwise</summary>
        public const string DefaultHost = "play.dalvodor.example";

        /// <summary>the last list brought in, empty before anything gets one</summary>
        public static ListAnswer Current { get; private set; } = new ListAnswer();
        /// <summary>true once a fetch has come back, even when what it brought was empty, so an empty list is said
        /// rather than still waiting out</summary>
        public static bool Heard { get; private set; }
        /// <summary>what it could not reach or read, for the panel to say. Empty when nothing has gone wrong.</summary>
        public static string FetchError { get; private set; }
        /// <summary>Set by the tests, so a page opening and asking for games cannot put anything over what a test is checking.</summary>
        public static bool Frozen;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        // Static, so a restart has to be taught to clear it: it is the same as never starting.
        private static void ResetStatics()
        {
            Current = new ListAnswer();
            Heard = false;
            FetchError = null;
            Frozen = false;
            listRequest = null;
            nextFetchAt = 0f;
        }

        /// <summary>Put a list in as though one had come back, for a test that wants to look at the list rather than at
        /// how it got here.</summary>
        public static void Show(ListAnswer list)
        {
            // Current is never null. A null list shows as an empty one.
            Current = list ?? new ListAnswer();
            Heard = true;
            FetchError = null;
        }

        /// <summary>For when a host goes away: the next thing asked for has to ask again rather than wait out what the
        /// last one learned.</summary>
        public static void Forget()
        {
            if (Frozen) return;   // a test has put a list in, and an answer that comes back late is not a reason to take it
            Heard = false;
            FetchError = null;
            nextFetchAt = 0f;
        }

        /// <summary>
        /// The reasons a game has no join button, written at it instead, in the order a person checks them.
        /// </summary>
        public static string WhyNotJoin(GameEntry game, string myVersion)
        {
            // Checked in this order: a started game reads "Game started" even when full, and
            // "Full" shows before "Starting up...".
            if (game == null) return "Gone";
            if (game.state == "game") return "Game started";
            if (game.players >= game.maxPlayers) return "Full";
            if (game.state != "lobby") return "Starting up...";
            // Versions only have to match when both sides know theirs. An empty version on either
            // side passes.
            if (!string.IsNullOrEmpty(game.version) && !string.IsNullOrEmpty(myVersion) && game.version != myVersion)
                return Texts.Wire("Needs version {0}", game.version);
            return null;
        }

        /// <summary>What a game is like to look at: how full it is and what stage it is at, in the words used everywhere else.</summary>
        public static string Describe(GameEntry game)
        {
            string where = Texts.T(game.state == "game" ? "playing" : game.state == "lobby" ? "in the lobby" : "starting up");
            // The singular form is used only when the game holds one player.
            return Texts.F(game.maxPlayers == 1 ? "{0} of {1} player, {2}" : "{0} of {1} players, {2}", Word(game.players), Word(game.maxPlayers), where);
        }

        /// <summary>
        /// Counts 0–8 are written as words, and anything else, negatives included, as digits.
        /// Example: 3 gives "three" and 12 gives "12".
        /// </summary>
        static string Word(int n) => n is >= 0 and < 9
            ? Texts.T(new[] { "none", "one", "two", "three", "four", "five", "six", "seven", "eight" }[n]) : n.ToString();

        /// <summary>The game with this id in the list, or nothing, so what is left highlighted is got by looking it up
        /// again rather than kept as the row as it was.</summary>
        public static GameEntry Find(ListAnswer list, string id)
        {
            // A missing list, or a null or empty id, finds nothing. The first game with the id
            // wins.
            if (list == null || list.games == null || string.IsNullOrEmpty(id)) return null;
            foreach (GameEntry g in list.games) if (g.id == id) return g;
            return null;
        }

        /// <summary>The address a game can be reached at: the given host, and otherwise the default.</summary>
        public static string AddressOf(GameEntry game, string host)
            => (string.IsNullOrWhiteSpace(host) ? DefaultHost : host.Trim()) + ":" + game.port;

        /// <summary>What to write where a request to host did not go through.</summary>
        public static string CreateRefusal(CreateAnswer answer, string networkError)
        {
            if (answer == null) return string.IsNullOrEmpty(networkError)
                ? "The game server did not answer. Try again in a moment."
                : Texts.Wire("Could not reach the game server ({0}).", networkError);
            // The server's own message wins over its error code. An unknown or empty code is shown
            // in brackets.
            if (!string.IsNullOrEmpty(answer.message)) return answer.message;
            switch (answer.error)
            {
                case "full": return "Both game slots are taken. Join a game, or try again when one closes.";
                case "version": return "The server runs another version of HUSK. Update the game first.";
                case "updating": return "The server is being updated. Try again in a minute.";
                default: return Texts.Wire("The game server said no ({0}).", answer.error);
            }
        }

        static UnityWebRequest listRequest;
        static float nextFetchAt;

        /// <summary>
        /// Get the list and bring it in when it arrives. Never more than once in flight, and no more often than
        /// RefreshSeconds, because the panel calls this every frame.
        /// </summary>
        public static void Refresh(string siteUrl = "https://husk.dalvodor.example/")
        {
            if (Frozen) return;     // a test has put a list in, and a test sends nothing anywhere
            // The request is cleared in the callback, so a request that never completes stops all
            // later fetches.
            if (listRequest != null) return;          // one at a time
            if (Time.unscaledTime < nextFetchAt) return;
            // The wait counts from the send, not the answer, so a failed fetch is not retried for
            // RefreshSeconds either.
            nextFetchAt = Time.unscaledTime + RefreshSeconds;

            UnityWebRequest request = UnityWebRequest.Get(siteUrl + ListPath);
            request.timeout = 8;
            listRequest = request;
            request.SendWebRequest().completed += _ =>
            {
                // A host left while this was in the air: its answer is for a registry it is not in, and must not be
                // what this machine shows as the world.
                if (listRequest != request) { request.Dispose(); return; }
                // Cleared before parsing, so the next Refresh may send again whatever this answer
                // holds.
                listRequest = null;
                if (request.result == UnityWebRequest.Result.Success)
                {
                    ListAnswer answer = ParseList(request.downloadHandler.text);
                    // An answer without ok keeps the previous list on show. Only the error text
                    // changes.
                    if (answer.ok) { Current = answer; FetchError = null; }
                    else FetchError = string.IsNullOrEmpty(answer.message) ? "The game server did not give a list." : answer.message;
                }
                else FetchError = "Could not reach the game server.";
                // This is set on failure too, so the panel stops saying it is waiting.
                Heard = true;
                request.Dispose();
            };
        }

        /// <summary>Put the next refresh into the next frame rather than four seconds away.</summary>
        public static void RefreshSoon() { nextFetchAt = 0f; }

        /// <summary>
        /// Ask the small server to start a game and say when it answers.
        /// </summary>
        public static void Create(string name, string password, Action<CreateAnswer, string> done,
            string siteUrl = "https://husk.dalvodor.example/")
        {
            // The name is cleaned and the password trimmed before sending, the same as PasswordOk
            // measures it.
            var body = new CreateRequest
            {
                name = CleanName(name),
                password = (password ?? "").Trim(),
                version = PatchNotes.Current,
            };
            var request = new UnityWebRequest(siteUrl + CreatePath, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body))),
                // The game the server answers with is read back off this, so the buffer has to be there.
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 15,
            };
            request.SetRequestHeader("Content-Type", "application/json");
            request.SendWebRequest().completed += _ =>
            {
                // The body is parsed whatever the result, so an HTTP refusal still carries the
                // server's reason to CreateRefusal.
                CreateAnswer answer = ParseCreate(request.downloadHandler != null ? request.downloadHandler.text : "");
                // Only failures to connect or to read pass text on. An HTTP error status relies on
                // the body.
                bool lost = request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.DataProcessingError;
                string error = lost ? request.error : null;
                // Disposed before the callback, so done gets only the parsed values, never the
                // request.
                request.Dispose();
                done?.Invoke(answer, error);
            };
        }

        /// <summary>The asking, in the shape the game's server reads it.</summary>
        [Serializable]
        class CreateRequest
        {
            public string name;
            public string password;
            public string version;
        }

        /// <summary>
        /// The server's answer to a request for the list, as the panel uses it. Everything the site sends is allowed to be
        /// missing or wrong without taking down what IS right with it, so a name is made bounded text and a count is kept
        /// in the range that makes sense.
        /// A missing answer, and one that did not come from a site at all (which a captive login page or an error page will
        /// do), both answer with nothing, which is what shows in the list: no games.
        /// </summary>
        public static ListAnswer ParseList(string json)
        {
            var answer = new ListAnswer();
            if (string.IsNullOrWhiteSpace(json)) return answer;

            ListAnswer parsed;
            // JsonUtility throws ArgumentException on text that is not JSON.
            try { parsed = JsonUtility.FromJson<ListAnswer>(json); }
            catch (ArgumentException) { return answer; }   // Not an object at all: the page we reached is not the one we asked
            if (parsed == null) return answer;

            var games = new List<GameEntry>();
            if (parsed.games != null)
            {
                foreach (GameEntry g in parsed.games)
                {
                    // A port outside 1–65535 cannot be dialled, so the game is left out rather
                    // than shown.
                    if (g == null || g.port <= 0 || g.port > 65535) continue;   // not something to dial
                    g.name = CleanName(g.name);
                    // A name that is empty after cleaning still gets a label to click.
                    if (g.name.Length == 0) g.name = "A game";
                    if (g.maxPlayers <= 0) g.maxPlayers = LobbyRules.MaxPlayers;
                    // Example: 7 players of 4 reads 4, and −1 reads 0.
                    g.players = Mathf.Clamp(g.players, 0, g.maxPlayers);
                    // Any unknown state is treated as "starting", so it gets no join button.
                    if (g.state != "lobby" && g.state != "game") g.state = "starting";
                    g.version = g.version ?? "";
                    games.Add(g);
                }
            }
            parsed.games = games;
            parsed.host = parsed.host ?? "";
            parsed.version = parsed.version ?? "";
            return parsed;
        }

        /// <summary>
        /// The server's answer to a request to host, or nothing where its answer is not one.
        /// </summary>
        public static CreateAnswer ParseCreate(string json)
        {
            // Empty text gives null, which CreateRefusal reads as no answer.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonUtility.FromJson<CreateAnswer>(json); }
            catch (ArgumentException) { return null; }   // Not what was asked, or a captive login page
        }

        /// <summary>
        /// What a name may be on the list: some text, a line at most.
        /// Run over anything that came back from outside, as well as over what a host typed.
        /// </summary>
        public static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var sb = new StringBuilder();
            bool gap = false;
            foreach (char c in name)
            {
                if (char.IsControl(c)) continue;        // no line breaks, no escapes, no tabs
                // A run of spaces becomes one space, and leading and trailing spaces vanish.
                // Control characters such as tabs and line breaks are dropped outright, not turned
                // into spaces. Example: "  Big   Room " gives "Big Room".
                if (char.IsWhiteSpace(c)) { gap = sb.Length > 0; continue; }
                if (gap) { sb.Append(' '); gap = false; }
                sb.Append(c);
            }
            string cleaned = sb.ToString();
            // Cut at 24 and then trimmed, so a cut that lands after a space does not leave it on
            // the end.
            return cleaned.Length <= NameMax ? cleaned : cleaned.Substring(0, NameMax).TrimEnd();
        }

        /// <summary>Whether a typed password can be sent without being changed: not too long and with no double quote.</summary>
        public static bool PasswordOk(string password)
            => password != null && password.Trim().Length <= PasswordMax && password.IndexOf('"') < 0;

        /// <summary>Whether a character can be typed: anything but control characters, and no double quote in a password</summary>
        public static bool Typable(char c, bool password) => !char.IsControl(c) && !(password && c == '"');
    }
}
