/*
 * Reads and posts per-version test verdicts on items. Make builds an outgoing answer with a
 * trimmed note and name plus the client id, Submit posts it as JSON, and Fetch asks for every
 * answer on a version and hands the parsed array to a callback. Get and Post run as coroutines on
 * ReportSender.Instance, so that object has to exist before either is called. The query helpers
 * filter a fetched answer collection by item, and Summary caches its phrase per item until it is
 * given a different collection object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Husk.Core
{
    public static class TestChecklist
    {
        public static string ServerUrl = "https://reports.example/api/report/tests";
        public const int NoteLimit = 1000;   // enough to disagree properly, not enough to write over

        /// <summary>
        /// Any value other than Kinda or Worked, Broken included, goes out as "broken".
        /// </summary>
        public static string Word(TestVerdict v)
        {
            switch (v)
            {
                case TestVerdict.Kinda: return "kinda";
                case TestVerdict.Worked: return "worked";
                default: return "broken";
            }
        }

        /// <summary>
        /// Turns a wire word into display text; an unknown word, or null, comes back unchanged.
        /// </summary>
        public static string Label(string word)
        {
            switch (word)
            {
                case "worked": return "Worked";
                case "kinda": return "Kinda worked";
                case "broken": return "Didn't work";
                default: return word;
            }
        }

        /// <summary>
        /// A null collection gives an empty list rather than null, and null entries are skipped.
        /// </summary>
        public static List<TestAnswer> AnswersFor(IEnumerable<TestAnswer> all, string item)
        {
            var list = new List<TestAnswer>();
            if (all != null)
            {
                foreach (var a in all)
                {
                    if (a != null && a.item == item) list.Add(a);
                }
            }
            return list;
        }

        /// <summary>
        /// Same match as AnswersFor, but it stops at the first hit; a null item matches only
        /// answers whose item is also null.
        /// </summary>
        public static bool Tested(IEnumerable<TestAnswer> all, string item)
        {
            if (all != null)
            {
                foreach (var a in all)
                {
                    if (a != null && a.item == item) return true;
                }
            }
            return false;
        }

        // Yours, if you have one -- so it can be changed instead of doubled up on.
        public static TestAnswer Mine(IEnumerable<TestAnswer> all, string item)
        {
            if (all != null)
            {
                foreach (var a in all)
                {
                    // Returns the first answer for the item flagged mine, or null when there is
                    // none.
                    if (a != null && a.item == item && a.mine) return a;
                }
            }
            return null;
        }

        // What the drawer shows once an item has been tested: "2 worked, 1 kinda".
        private static readonly Dictionary<string, string> summaries = new Dictionary<string, string>();
        public static string Summary(IEnumerable<TestAnswer> all, string item)
        {
            // a fresh set of answers empties it, rather than surviving as the last batch's
            if (!ReferenceEquals(all, summariesOf)) { summariesOf = all; summaries.Clear(); }
            string cached;
            if (item != null && summaries.TryGetValue(item, out cached)) return cached;

            // Verdict words other than these three are not counted, so they never show in the
            // phrase.
            int worked = 0, kinda = 0, broken = 0;
            if (all != null)
            {
                foreach (var a in all)
                {
                    if (a == null || a.item != item) continue;
                    if (a.verdict == "worked") worked++;
                    else if (a.verdict == "kinda") kinda++;
                    else if (a.verdict == "broken") broken++;
                }
            }
            // For answers worked, worked, kinda this gives "2 worked, 1 kinda" after Texts.F. With
            // no matching answers the result is an empty string, and that is cached too.
            var parts = new List<string>();
            if (worked > 0) parts.Add(Texts.F("{0} worked", worked));
            if (kinda > 0) parts.Add(Texts.F("{0} kinda", kinda));
            if (broken > 0) parts.Add(Texts.F("{0} didn't", broken));

            var phrase = string.Join(", ", parts.ToArray());
            // A null item is counted but never cached.
            if (item != null) summaries[item] = phrase;
            return phrase;
        }

        static object summariesOf;

        /// <summary>
        /// A reply that fails to parse, or has no answers array, gives an empty array, so callers
        /// never see null.
        /// </summary>
        public static TestAnswer[] Parse(string json)
        {
            try
            {
                var r = JsonUtility.FromJson<TestAnswersReply>(json);
                if (r != null && r.answers != null) return r.answers;
            }
            catch (Exception) { }
            return new TestAnswer[0];
        }

        public static TestAnswerToSend Make(string version, string item, TestVerdict verdict,
            string note, string name)
        {
            // Null note and name become empty, so the length checks below cannot throw.
            note = note ?? "";
            name = name ?? "";
            return new TestAnswerToSend
            {
                version = version,
                item = item,
                verdict = Word(verdict),
                note = note.Length > NoteLimit ? note.Substring(0, NoteLimit) : note,
                name = name.Length > ProblemReports.NameLimit ? name.Substring(0, ProblemReports.NameLimit) : name,
                clientId = ProblemReports.ClientId()
            };
        }

        // Everything said about one version. No token here: anyone can read.
        public static void Fetch(string version, Action<bool, TestAnswer[]> done)
        {
            // Both values are URL-escaped, so an ampersand or space in a version cannot split the
            // query.
            var url = ServerUrl + "?version=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(version)
                + "&me=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(ProblemReports.ClientId());
            ReportSender.Instance.StartCoroutine(Get(url, done));
        }

        public static void Submit(TestAnswerToSend answer, Action<bool> done)
        {
            ReportSender.Instance.StartCoroutine(Post(ServerUrl,
                JsonUtility.ToJson(answer), done));
        }

        static IEnumerator Get(string url, Action<bool, TestAnswer[]> done)
        {
            using (var request = UnityEngine.Networking.UnityWebRequest.Get(url))
            {
                request.timeout = 15;
                yield return request.SendWebRequest();
                var ok = request.result == UnityEngine.Networking.UnityWebRequest.Result.Success;
                // Only a successful request is parsed; on failure the callback gets false and an
                // empty array. The request is disposed after the callback returns.
                if (done != null) done(ok, ok ? Parse(request.downloadHandler.text) : new TestAnswer[0]);
            }
        }

        static IEnumerator Post(string url, string json, Action<bool> done)
        {
            using (var request = new UnityEngine.Networking.UnityWebRequest(url, "POST"))
            {
                // The answer travels as UTF-8 JSON with a 15-second timeout, the same as Get.
                request.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                request.uploadHandler.contentType = "application/json";
                request.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                request.timeout = 15;
                yield return request.SendWebRequest();
                var ok = request.result == UnityEngine.Networking.UnityWebRequest.Result.Success;
                // Only the success flag reaches the caller, and the response body is not read.
                if (done != null) done(ok);
            }
        }
    }
}
