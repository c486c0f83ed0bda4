using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Husk.Core
{
    /// Whether this PC holds a playtester code, as confirmed by the website.
    ///
    /// The code and the name the site gave for it are stored on this PC. A yes is asked about again at
    /// start, so a code that was taken back stops counting. No answer from the site keeps what was stored.
    /// This is no proof of who someone is: anyone who types a real code counts as a tester.
    public static class Playtester
    {
        /// Stored under the game's store prefix, so each prefix keeps its own record.
        static string Key(string name) => GameSettings.StorePrefix + "playtester." + name;

        static PlaytesterRecord record;
        static string loadedUnder;
        public static PlaytesterRecord Record
        {
            get
            {
                // The cache is tied to the store prefix; changing the prefix reloads from that
                // prefix's keys.
                if (loadedUnder != GameSettings.StorePrefix)
                {
                    loadedUnder = GameSettings.StorePrefix;
                    record = new PlaytesterRecord
                    {
                        Code = PlayerPrefs.GetString(Key("code"), ""),
                        Name = PlayerPrefs.GetString(Key("name"), ""),
                        Status = (PlaytesterStatus)PlayerPrefs.GetInt(Key("status"), (int)PlaytesterStatus.None),
                    };
                    // A stored status that is not a known enum value reads as no record at all.
                    if (!Enum.IsDefined(typeof(PlaytesterStatus), record.Status)) record = PlaytesterRecord.Nothing;
                }
                return record;
            }
        }
        /// In the editor everyone counts as a tester, except while tests run.
        public static bool EditorCounts => Application.isEditor && !GameSettings.MuteForTests;
        public static bool IsPlaytester => EditorCounts || Record.IsPlaytester;

        /// What the Game menu says, and what a test reads instead of reaching into the record.
        public static string StatusLine => Checking ? "Checking the code..."
            : EditorCounts && !Record.IsPlaytester ? "Playtester: yes (in the Unity Editor)" : PlaytesterRules.StatusLine(Record);

        /// The website's address; public so a test can change it.
        public static string ServerUrl = "https://husk.example/api/report/playtester";

        /// Answers in place of the website when set, for the tests.
        public static Func<string, (PlaytesterAnswer, string)> FakeServer;

        public static bool Checking { get; internal set; }
        public static event Action Changed;

        /// What the last check said, for the player, in the game's own words. Empty when there was not one.
        public static string LastWords { get; private set; } = "";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // A null loadedUnder forces the next Record read to load from storage again.
            loadedUnder = null;
            Checking = false;
            LastWords = "";
            Changed = null;
            FakeServer = null;
        }

        public static void Remember(PlaytesterRecord next)
        {
            // Read through Record so the comparison uses the stored values, even if nothing was
            // loaded yet.
            var before = Record;
            record = next;
            // Marked as loaded, so the next Record read keeps this value instead of reloading.
            loadedUnder = GameSettings.StorePrefix;
            PlayerPrefs.SetString(Key("code"), next.Code ?? "");
            PlayerPrefs.SetString(Key("name"), next.Name ?? "");
            PlayerPrefs.SetInt(Key("status"), (int)next.Status);
            PlayerPrefs.Save();
            // Changed fires only when something actually differs, so saving the same record is
            // silent.
            if (before.Status != next.Status || before.Code != next.Code || before.Name != next.Name) Changed?.Invoke();
        }

        /// What is called when a code is typed and Check is pressed.
        public static void Check(string typed)
        {
            // One check at a time; presses during a check are ignored.
            if (Checking) return;
            LastWords = "";
            // Input with nothing left after cleaning, e.g. "- -", clears the record without asking
            // the website.
            if (PlaytesterRules.Normalize(typed).Length == 0) { Remember(PlaytesterRules.Cleared); return; }
            // Too short or too long to be a code, so it is not sent to the website.
            if (!PlaytesterRules.LooksLikeACode(typed))
            {
                LastWords = PlaytesterRules.NotACodeLine;
                return;
            }
            // The cleaned code is sent; AfterCheck cleans the typed text again to store the same
            // form.
            Ask(PlaytesterRules.Normalize(typed), (answer, name) =>
            {
                if (answer == PlaytesterAnswer.NoAnswer) LastWords = PlaytesterRules.NoAnswerLine;
                // Record is read when the answer arrives, not when the question was asked.
                Remember(PlaytesterRules.AfterCheck(Record, typed, answer, name));
            });
        }

        /// Asks again about a stored yes. Called once when the game starts.
        public static void Recheck()
        {
            var record = Record;
            if (Checking || !PlaytesterRules.WantsRecheck(record)) return;
            Ask(record.Code, (answer, name) => Remember(PlaytesterRules.AfterRecheck(Record, answer, name)));
        }

        static void Ask(string code, Action<PlaytesterAnswer, string> done)
        {
            // The fake answers at once, so Checking is never set on this path.
            if (FakeServer != null) { var (a, n) = FakeServer(code); done(a, n); return; }
            PlaytesterCheck.Send(code, done);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void RecheckAtStart()
        {
            // Not in the editor, and not when the game was launched for anything but normal play.
            if (Application.isEditor || !StartupTrace.NormalLaunch) return;
            Recheck();
        }

        /// Test-only: wipe both the stored record and the game's copy.
        public static void ForgetForTests()
        {
            PlayerPrefs.DeleteKey(Key("code"));
            PlayerPrefs.DeleteKey(Key("name"));
            PlayerPrefs.DeleteKey(Key("status"));
            loadedUnder = null;
            LastWords = "";
            Checking = false;
            Changed?.Invoke();
        }

        public static void ForgetLoadedForTests() { loadedUnder = null; }
    }

    /// Asks the website, once, about a code. A component so the request can run as a coroutine.
    public class PlaytesterCheck : MonoBehaviour
    {
        static PlaytesterCheck instance;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { instance = null; }
        [Serializable] class Question { public string code; }
        [Serializable] class Answer { public bool ok; public bool playtester; public string reason; public string name; }

        /// Starts the question; done is called with the answer and the name the site gave.
        public static void Send(string code, Action<PlaytesterAnswer, string> done)
        {
            // The host object is made on first use and survives scene changes, so a pending
            // request is not cut off.
            if (instance == null)
            {
                var go = new GameObject("Playtester Check");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<PlaytesterCheck>();
            }
            instance.StartCoroutine(instance.Routine(code, done));
        }

        IEnumerator Routine(string code, Action<PlaytesterAnswer, string> done)
        {
            Playtester.Checking = true;
            var answer = PlaytesterAnswer.NoAnswer;
            var name = "";
            using (var request = new UnityWebRequest(Playtester.ServerUrl, UnityWebRequest.kHttpVerbPOST))
            {
                var json = JsonUtility.ToJson(new Question { code = code });
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)) { contentType = "application/json" };
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = 15;
                yield return request.SendWebRequest();
                // Only a successful request with status 200 is read; every other result becomes no
                // answer.
                var got = request.result == UnityWebRequest.Result.Success && request.responseCode == 200;
                Answer parsed = null;
                // A body that fails to parse leaves parsed null, which reads as no answer.
                if (got) { try { parsed = JsonUtility.FromJson<Answer>(request.downloadHandler.text); } catch (Exception) { parsed = null; } }
                answer = PlaytesterRules.ReadAnswer(got && parsed != null, parsed != null && parsed.ok, parsed != null && parsed.playtester, parsed?.reason);
                name = parsed?.name ?? "";
            }
            // Cleared before done, so anything reacting to Changed already sees the check as
            // finished.
            Playtester.Checking = false;
            done(answer, name);
        }
    }

    /// What is stored about this PC's playtester code.
    public struct PlaytesterRecord
    {
        public string Code;
        public string Name;
        public PlaytesterStatus Status;

        public bool IsPlaytester => Status == PlaytesterStatus.Yes;

        /// <summary>
        /// Empty strings rather than null, unlike default(PlaytesterRecord), whose strings are
        /// null.
        /// </summary>
        public static PlaytesterRecord Nothing => new PlaytesterRecord { Code = "", Name = "", Status = PlaytesterStatus.None };
    }
}
