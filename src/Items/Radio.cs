/*
 * A carryable radio that plays four sound sources: the player's songs through a RadioPlaylist,
 * records and a looping broadcast placed by a shared clock, and static between stations. Each
 * Update first stops everything if the game is not running. Otherwise it follows the server state,
 * recomputes how the sound carries through walls, reads keys and reports the song, then advances
 * the clocks and the dial. It then drives each station's speaker, sets every volume, and finally
 * loads the current song and keeps the speaker in step with the playlist. Hold and PutDown are the
 * only places that change Place, and each also sets the parent, scale, visibility and place
 * volume. Online, local changes go to the server through CoopRun requests and come back through
 * the versioned CoopRun.Instance.Radio value, which every client follows.
 */
using System.Collections.Generic;
using Husk.Audio;
using Husk.Core;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;
using Husk.UI;
using Unity.Netcode;
using UnityEngine;

namespace Husk.Items
{
    /// <summary>
    /// The player's portable radio. It can stand on a surface, be held in the
    /// off hand beside the lighter, or be carried in the bag. Its dial has the
    /// player's own songs, an old-time record station and, when its recording
    /// exists, an emergency broadcast. In a coop run the server keeps every copy
    /// in step.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class Radio : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// If left empty, Awake creates a default instance, so every later read of volumes,
        /// distances and speeds can assume it is set.
        /// </summary>
        [SerializeField] private RadioTuning tuning;
        [Tooltip("The old-time record station's records (Settings/RadioRecords.asset).")]
        [SerializeField] private RadioRecords records;
        [Tooltip("The military emergency broadcast, one recording that loops (Audio/Radio/Broadcast). Empty until the owner's recording exists: the station is then left off the dial.")]
        [SerializeField] private AudioClip broadcast;
        /// <summary>
        /// File paths found in RadioSongs.Folder; a playlist track index picks one of these unless
        /// givenClips is set.
        /// </summary>
        private System.Collections.Generic.List<string> songFiles = new System.Collections.Generic.List<string>();
        /// <summary>
        /// The music station's source on this object; the record, broadcast and static sources are
        /// child objects made in Awake.
        /// </summary>
        private AudioSource speaker;
        private AudioLowPassFilter muffle;
        [Tooltip("Where the radio sits in the off hand, relative to the lighter.")]
        [SerializeField] private Vector3 handOffset = new Vector3(-0.3f, -0.02f, 0.06f);
        [Tooltip("How the radio is turned in the hand, in degrees (its speaker faces +z).")]
        [SerializeField] private Vector3 handAngles = new Vector3(0f, 200f, 0f);
        [Tooltip("Its size in the hand compared with its size on a table.")]
        [SerializeField] private float handScale = 0.45f;
        private RadioPlaylist playlist;
        /// <summary>
        /// A value of -1 means nothing is loaded, so it never matches playlist.Track and
        /// LoadSongIfNeeded will load.
        /// </summary>
        private int loadedTrack = -1;             // which song is inside "speaker" right now
        /// <summary>
        /// When set, songs come from these clips instead of files, and UnloadSong and OnDestroy
        /// leave them undestroyed.
        /// </summary>
        private IList<AudioClip> givenClips;
        /// <summary>
        /// True while a file load coroutine is running; it blocks a second load from starting.
        /// </summary>
        private bool loading;
        private float calledWind;                  // set through Wind()
        private float keyWind;                     // from the carrier's own fast forward / rewind keys
        private bool pausedForGame;

        // How far its sound carries to the listener, and through how many walls.
        private bool reachKnown;
        /// <summary>
        /// Refreshed at most every 0.1 s of unscaled time, at the time stored in nextWallCheck.
        /// </summary>
        private int walls;
        private float nextWallCheck;
        private float nextListenerSearch;
        private AudioListener listener;
        /// <summary>
        /// The place values come from where it is held and the reach values from walls and
        /// distance; ApplyVolume multiplies the two gains and uses the lower of the two cutoffs.
        /// </summary>
        private float placeVolume = 1f;
        private float placeCutoff = 22000f;
        private float reachGain = 1f;
        private float reachCutoff = 22000f;

        /// <summary>
        /// Set only when FollowPlaylist started playingClip itself. A stopped speaker then means
        /// the clip ran out rather than never started.
        /// </summary>
        private bool startedSpeaker;
        private AudioClip playingClip;             // the clip startedSpeaker refers to

        /// <summary>
        /// The music station is always 0; the broadcast and record numbers shift with whether a
        /// broadcast clip exists.
        /// </summary>
        public const int MusicStation = 0;
        private RadioDial dial;
        private AudioSource recordSpeaker;
        private AudioSource broadcastSpeaker;
        private AudioSource staticSpeaker;
        private AudioLowPassFilter recordMuffle;
        private AudioLowPassFilter broadcastMuffle;
        private AudioLowPassFilter staticMuffle;
        /// <summary>
        /// Stays an empty array when there are no records, so Locate has nothing to place.
        /// </summary>
        private float[] recordLengths = new float[0];
        /// <summary>
        /// Starts at a random point in Awake and grows by scaled frame time; it is NightClock
        /// whenever the run is not online.
        /// </summary>
        private double soloClock;
        /// <summary>
        /// One switch for both the record and the broadcast station. Press sets it off the music
        /// station, and it also gates the broadcast crackle.
        /// </summary>
        private bool recordsOn = true;

        /// <summary>
        /// Set only while the local player carries it. When another player carries it, this stays
        /// null and only carrierEyes and carrierLighter point at that player.
        /// </summary>
        private PlayerInteractor carrier;
        private InputReader carrierInput;
        private Transform carrierEyes;
        private LighterController carrierLighter;
        /// <summary>
        /// The scale read in Awake; PutDown restores it and Hold scales it down for the hand.
        /// </summary>
        private Vector3 tableScale;
        private Collider[] colliders;
        private Renderer[] renderers;

        private int seenVersion = -1;    // which server version has been followed
        /// <summary>
        /// The client id of the remote carrier being followed; ulong.MaxValue means none.
        /// </summary>
        private ulong followingCarrier = ulong.MaxValue;
        /// <summary>
        /// While the server still shows this client as carrier at this version, FollowTheServer
        /// does not pick it back up after a local drop.
        /// </summary>
        private int putDownAtVersion = -1; // the server version this client put it down at
        /// <summary>
        /// The unscaled time the latest server version was first seen, used to project a playing
        /// song's position forward.
        /// </summary>
        private float songSaidAt;
        /// <summary>
        /// Throttles for TellTheSong: a full report at least every 2 s, and wind reports at most
        /// every 0.2 s.
        /// </summary>
        private float nextSongReport;
        private float nextWindReport;
        private bool wasWinding;
        private int reportedTrack = -1;
        private RadioState reportedState;
        private int reportedStation = -1;
        private bool reportedRecordsOn = true;
        private bool heardDial;          // the dial has been read off the server once

        /// <summary>
        /// The dial's wind right now, from either wherever it was asked from.
        /// </summary>
        private float CurrentWind
        {
            // Off the music station it is always 0. On it, the carrier's keys win over Wind():
            // keyWind -1 with calledWind 1 gives -1.
            get { return (dial == null || dial.Target == MusicStation) ? (keyWind != 0f ? keyWind : calledWind) : 0f; }
        }

        /// <summary>
        /// With a broadcast clip the stations are music 0, broadcast 1 and records 2, three in all.
        /// Without one they are music 0 and records 1, and BroadcastStation is -1.
        /// </summary>
        public int BroadcastStation { get { return broadcast == null ? -1 : 1; } }
        public AudioClip Broadcast { get { return broadcast; } }
        public RadioTuning Tuning { get { return tuning; } }
        public double NightTime
        {
            get { return NightClock; }
        }
        public int RecordStation { get { return broadcast == null ? 1 : 2; } }
        /// <summary>
        /// How many stations it has on the dial.
        /// </summary>
        public int StationCount { get { return broadcast == null ? 2 : 3; } }
        /// <summary>
        /// The station it opens at: the broadcast when its recording is there,
        /// the player's own songs when it is not.
        /// </summary>
        public int StartStation { get { return broadcast != null ? BroadcastStation : MusicStation; } }

        /// <summary>
        /// Any station that is neither music nor records gets the broadcast name.
        /// </summary>
        private string StationName(int station)
        {
            return Texts.T(station == MusicStation ? "Your music"
                : station == RecordStation ? "Old-time records" : "Emergency broadcast");
        }

        public RadioPlace Place { get; private set; } = RadioPlace.PutDown;
        public RadioPlaylist Playlist => playlist;
        public bool IsCarried { get { return Place != RadioPlace.PutDown; } }
        public bool IsSounding { get { return speaker != null && speaker.isPlaying; } }

        /// <summary>
        /// True while anything is being heard from it: a song, one of the
        /// records, the emergency broadcast, or the static.
        /// </summary>
        public bool MakingSound
        {
            get {
                // The music speaker keeps running while tuned away with its volume scaled by the
                // signal, so it only counts when the music signal is above 0.01.
                return (IsSounding && dial.Signal(MusicStation) > 0.01f)
                    || RecordsSounding || BroadcastSounding
                    || (staticSpeaker != null && staticSpeaker.isPlaying);
            }
        }

        public bool RecordsSounding { get { return recordSpeaker != null && recordSpeaker.isPlaying; } }
        public bool BroadcastSounding { get { return broadcastSpeaker != null && broadcastSpeaker.isPlaying; } }
        public float StaticNow { get { return StaticLevel(); } }
        public RadioDial Dial { get { return dial; } }
        public RadioRecords Records => records;
        public bool RecordsOn { get { return recordsOn; } }

        public string RecordTitle
        {
            get
            {
                int index; float position;
                // Returns an empty string when there are no records or the clock cannot be placed
                // in them.
                if (records == null || !RadioDial.Locate(NightClock, recordLengths, out index, out position))
                    return "";
                return records.records[index].title;
            }
        }

        public string SongTitle
        {
            get
            {
                // Returns an empty string with no songs. The title comes from the file path, or
                // from the given clip's name.
                if (!playlist.HasSongs) return "";
                return givenClips == null
                    ? RadioSongs.Title(songFiles[playlist.Track])
                    : givenClips[playlist.Track].name;
            }
        }

        public string Prompt => "E: pick up the radio";

        void Awake()
        {
            // A runtime default so that a radio with no tuning asset still works.
            if (tuning == null) tuning = ScriptableObject.CreateInstance<RadioTuning>();

            speaker = GetComponent<AudioSource>();
            speaker.playOnAwake = false;
            speaker.loop = false;                          // one song at a time - "next" means "next"
            speaker.spatialBlend = 1f;
            speaker.rolloffMode = AudioRolloffMode.Custom;
            // A flat rolloff curve of 1 turns off distance fading on this source; UpdateReach and
            // ApplyVolume do the fading instead, while spatialBlend 1 still places the sound in
            // 3D.
            speaker.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
            speaker.maxDistance = tuning.hearingDistance;
            speaker.dopplerLevel = 0f;
            speaker.volume = tuning.volume;

            // The filter starts off; ApplyVolume sets its cutoff and turns it on once the cutoff
            // drops below 21900.
            muffle = gameObject.AddComponent<AudioLowPassFilter>();
            muffle.cutoffFrequency = 1200f;
            muffle.enabled = false;

            // Passing true includes inactive children, so hidden parts are also switched.
            colliders = GetComponentsInChildren<Collider>(true);
            renderers = GetComponentsInChildren<Renderer>(true);
            tableScale = transform.localScale;

            // The playlist is sized to the files found and the dial to the station layout. The
            // broadcast field as it stands at Awake decides StartStation.
            songFiles = RadioSongs.FindIn(RadioSongs.Folder);
            playlist = new RadioPlaylist(songFiles.Count);
            dial = new RadioDial(StationCount, StartStation);

            recordSpeaker = MakeSpeaker("Record Station", out recordMuffle);
            broadcastSpeaker = MakeSpeaker("Emergency Broadcast", out broadcastMuffle);
            // The broadcast loops by itself; records do not, since UpdateRecords chooses each
            // record from the clock.
            broadcastSpeaker.loop = true;
            Subtitles.Follow(broadcastSpeaker);
            Husk.Audio.SoundMix.Tag(speaker, Husk.Audio.SoundKind.Music);
            Husk.Audio.SoundMix.Tag(recordSpeaker, Husk.Audio.SoundKind.Music);

            staticSpeaker = MakeSpeaker("Static", out staticMuffle);
            staticSpeaker.clip = ProceduralAudio.RadioStaticLoop("Radio Static", 7);
            staticSpeaker.loop = true;

            // Lengths are taken once here and again whenever UseRecords swaps the records.
            if (records != null) recordLengths = records.Lengths();

            // A random point into the whole run of records.
            float total = 0f;
            foreach (float length in recordLengths) total += length;
            // With no records the total is 0, so the start falls between 0 and 1 second.
            soloClock = Random.Range(0f, Mathf.Max(1f, total));
        }

        /// <summary>
        /// Builds a child source with the same flat 3D setup as the music speaker, but silent with
        /// its filter off until ApplyVolume sets them.
        /// </summary>
        private AudioSource MakeSpeaker(string name, out AudioLowPassFilter filter)
        {
            GameObject body = new GameObject(name);
            body.transform.SetParent(transform, false);
            AudioSource source = body.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
            source.maxDistance = tuning.hearingDistance;
            source.dopplerLevel = 0f;
            source.volume = 0f;
            filter = body.AddComponent<AudioLowPassFilter>();
            filter.enabled = false;
            return source;
        }

        /// <summary>
        /// Stopping and clearing the source makes UpdateRecords see a different clip next frame and
        /// restart at the clock's position in the new records.
        /// </summary>
        public void UseRecords(RadioRecords given)
        {
            records = given;
            recordLengths = records != null ? records.Lengths() : new float[0];
            if (recordSpeaker != null)
            {
                recordSpeaker.Stop();
                recordSpeaker.clip = null;
            }
        }

        /// <summary>
        /// The station numbers depend on whether broadcast is set, so the dial is rebuilt with the
        /// new count and starts on the music station, dropping its old position.
        /// </summary>
        public void UseBroadcast(AudioClip given)
        {
            broadcast = given;
            dial = new RadioDial(StationCount, MusicStation);
            if (broadcastSpeaker != null)
            {
                broadcastSpeaker.Stop();
                broadcastSpeaker.clip = null;
            }
        }

        /// <summary>
        /// The new playlist starts fresh and the loaded song is dropped, so LoadSongIfNeeded
        /// fetches from the given clips.
        /// </summary>
        public void UseSongs(IList<AudioClip> clips)
        {
            givenClips = clips;
            playlist = new RadioPlaylist(clips.Count);
            UnloadSong();
        }

        /// <summary>
        /// Picks it up. A coop client asks the server; solo it goes straight to
        /// the player's hands.
        /// </summary>
        public void Interact()
        {
            // With no room in the hands nothing happens, solo or online.
            if (!PlayerHands.RoomFor(BagThing.Of(ThingKind.Radio, 1f))) return;

            // Online, the actual pick-up happens later in FollowTheServer, once the server names
            // this client as carrier.
            if (Online) { CoopRun.Instance.AskRadioPickUp(); return; }
            // Falls back to any PlayerInteractor in the scene when none is marked as in use.
            PickUp(PlayerInteractor.Using != null ? PlayerInteractor.Using : FindAnyObjectByType<PlayerInteractor>());
        }

        public bool CarriedByMe => carrier != null;
        /// <summary>
        /// Reads the carrier's input, camera and lighter, which Hold uses for parenting. It does
        /// not tell the server; TellServerWhereItIs is only called if the hands refuse and it is
        /// dropped.
        /// </summary>
        public void PickUp(PlayerInteractor player)
        {
            if (player == null) return;

            carrier = player;
            carrierInput = player.GetComponent<InputReader>();
            var eyes = player.GetComponentInChildren<Camera>();
            carrierEyes = eyes != null ? eyes.transform : player.transform;
            carrierLighter = player.GetComponentInChildren<LighterController>();

            // Colliders stay off while it is carried; PutDown turns them back on.
            foreach (var col in colliders) col.enabled = false;
            Hold(RadioPlace.InHand);
            // If the hands refuse it, it is dropped at the feet, turned 180 degrees from the
            // player's yaw.
            if (!PlayerHands.RadioArrived())
                DropAt(PlayerHands.FeetSpot(carrier.transform),
                    Quaternion.Euler(0f, carrier.transform.eulerAngles.y + 180f, 0f));
        }

        /// <summary>
        /// Moves it between the hand and the bag.
        /// </summary>
        public void Swap()
        {
            // From the hand, the bag's held thing is put away before it moves to the pocket. From
            // the pocket, the bag's radio slot is held if there is one, and it moves to the hand
            // either way.
            if (carrier == null) return;
            if (Place == RadioPlace.InHand)
            {
                Bag.Mine.PutAway();
                MoveTo(RadioPlace.InPocket);
            }
            else if (Place == RadioPlace.InPocket)
            {
                int slot = Bag.Mine.Find(ThingKind.Radio, -1);
                if (slot >= 0) Bag.Mine.Hold(slot);
                MoveTo(RadioPlace.InHand);
            }
        }

        public void MoveTo(RadioPlace place)
        {
            // Putting it down goes through DropAt. A move to the place it is already in sends
            // nothing to the server.
            if (carrier == null || place == RadioPlace.PutDown || Place == place) return;
            Hold(place);
            TellServerWhereItIs();
        }

        public void DropAt(Vector3 spot, Quaternion facing)
        {
            if (carrier == null) return;
            PutDown(spot, facing);
            TellServerWhereItIs();
        }

        /// <summary>
        /// Returns false and keeps holding it when no spot with level enough ground is found.
        /// </summary>
        public bool DropWhereLooking()
        {
            if (carrier == null || !PutDownWhereLooking()) return false;
            TellServerWhereItIs();
            return true;
        }

        /// <summary>
        /// Used both for the local player's drop and to follow the server, so the hands and the
        /// lighter's off hand are freed only for what this client holds. It also resets the place
        /// volume and muffle.
        /// </summary>
        public void PutDown(Vector3 spot, Quaternion facing)
        {
            if (carrier != null) PlayerHands.RadioLeft();
            if (carrierLighter != null) carrierLighter.OffHandBusy = false;

            transform.SetParent(null, true);
            transform.SetPositionAndRotation(spot, facing);
            transform.localScale = tableScale;
            foreach (var col in colliders) col.enabled = true;
            foreach (var shown in renderers) shown.enabled = true;

            carrier = null;
            carrierInput = null;
            carrierEyes = null;
            carrierLighter = null;
            Place = RadioPlace.PutDown;
            placeVolume = 1f;
            placeCutoff = 22000f;
            ApplyVolume();
        }

        /// <summary>
        /// Parents it to the lighter if known, else to the eyes. The pocket is a fixed hidden spot
        /// under that parent.
        /// </summary>
        private void Hold(RadioPlace place)
        {
            Place = place;
            bool inHand = place == RadioPlace.InHand;
            Transform parent = carrierLighter != null ? carrierLighter.transform : carrierEyes;
            transform.SetParent(parent, false);
            transform.localPosition = inHand ? handOffset : new Vector3(0f, -0.6f, -0.2f);
            transform.localRotation = Quaternion.Euler(handAngles);
            // Dividing by the parent's world scale keeps its world size at tableScale times
            // handScale. With a parent scale of 0.5 and handScale 0.45, the local scale is 0.9
            // times tableScale. The 0.001 floor stops a division by zero.
            float parentScale = parent != null ? Mathf.Max(0.001f, parent.lossyScale.x) : 1f;
            transform.localScale = tableScale * (handScale / parentScale);
            foreach (var shown in renderers) shown.enabled = inHand;
            if (carrierLighter != null) carrierLighter.OffHandBusy = inHand;

            // In the bag it is quieter by pocketVolume and cut to 1200 Hz, which ApplyVolume uses.
            placeVolume = inHand ? 1f : tuning.pocketVolume;
            placeCutoff = inHand ? 22000f : 1200f;
            ApplyVolume();
        }

        private bool PutDownWhereLooking()
        {
            if (carrierEyes == null) return false;
            Vector3 spot;
            if (!FindSpot(carrierEyes.position, carrierEyes.forward, out spot)) return false;

            // Turns it to face the player on the flat. When the eyes are straight above the spot,
            // it uses no turn.
            Vector3 toEyes = carrierEyes.position - spot;
            toEyes.y = 0f;
            Quaternion facing = toEyes.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(toEyes.normalized) : Quaternion.identity;
            PutDown(spot, facing);
            return true;
        }

        /// <summary>
        /// A hit with a normal whose y is above 0.6 is a usable top. Otherwise it backs 0.2 off a
        /// wall along the normal, or goes to the end of reach if nothing is hit, and looks down up
        /// to 3 m for level ground.
        /// </summary>
        private bool FindSpot(Vector3 eyes, Vector3 forward, out Vector3 spot)
        {
            float reach = tuning.putDownReach;
            Vector3 above;
            RaycastHit hit;
            if (Nearest(eyes, forward, reach, out hit))
            {
                if (hit.normal.y > 0.6f)
                {
                    spot = hit.point;
                    return true;
                }
                above = hit.point + hit.normal * 0.2f;
            }
            else
            {
                above = eyes + forward * reach;
            }

            RaycastHit ground;
            if (Nearest(above, Vector3.down, 3f, out ground) && ground.normal.y > 0.6f)
            {
                spot = ground.point;
                return true;
            }
            spot = default(Vector3);
            return false;
        }

        /// <summary>
        /// RaycastAll gives hits in no set order, so the nearest is picked by hand. The carrier's
        /// and the radio's own colliders and all triggers are skipped, on every layer.
        /// </summary>
        private bool Nearest(Vector3 from, Vector3 direction, float distance, out RaycastHit nearest)
        {
            nearest = default(RaycastHit);
            float best = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(from, direction, distance, -1, QueryTriggerInteraction.Ignore))
            {
                if (carrier != null && hit.collider.transform.IsChildOf(carrier.transform)) continue;
                if (!hit.collider.transform.IsChildOf(transform) && hit.distance < best)
                {
                    best = hit.distance;
                    nearest = hit;
                }
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// One of its buttons. Off the music station only Play (on) and
        /// Pause / Stop (off) do anything, and they switch the station.
        /// </summary>
        public void Press(RadioButton button)
        {
            // recordsOn is shared, so turning the records off also silences the broadcast;
            // Previous and Next do nothing here.
            if (dial.Target != MusicStation)
            {
                if (button == RadioButton.Play) recordsOn = true;
                else if (button == RadioButton.Pause || button == RadioButton.Stop) recordsOn = false;
                return;
            }

            switch (button)
            {
                case RadioButton.Previous: playlist.Previous(); break;
                case RadioButton.Play: playlist.Play(); break;
                case RadioButton.Pause: playlist.Pause(); break;
                case RadioButton.Stop: playlist.Stop(); break;
                case RadioButton.Next: playlist.Next(); break;
            }
        }

        public void Wind(float direction)
        {
            // The value stays until Wind is called again, for example with 0.
            calledWind = Mathf.Clamp(direction, -1f, 1f);
        }

        public void Tune(int direction)
        {
            FrameSpikeLog.Mark("the radio was tuned");
            TuneInner(direction);
        }

        private void TuneInner(int direction)
        {
            // Only the sign counts: one step per call, and 0 does nothing.
            if (direction > 0) dial.Up();
            else if (direction < 0) dial.Down();
        }

        /// <summary>
        /// The clock the stations play by: the server's clock in a coop run,
        /// the radio's own count otherwise.
        /// </summary>
        private double NightClock
        {
            get
            {
                // Online every client reads the same server time, so the records and broadcast
                // line up for everyone; offline it is soloClock.
                return (Online && NetworkManager.Singleton != null)
                    ? NetworkManager.Singleton.ServerTime.Time
                    : soloClock;
            }
        }

        /// <summary>
        /// The walls between it and the listener, as counted.
        /// </summary>
        public int WallsToListener { get { return walls; } }
        /// <summary>
        /// How loud it is coming through what it is deadened by, 0..1.
        /// </summary>
        public float ReachGain { get { return reachGain; } }

        /// <summary>
        /// Counts the walls between it and the listener and works out how loud it
        /// is coming through them. The first reading is taken at once rather than
        /// faded in.
        /// </summary>
        private void UpdateReach()
        {
            // Measures from 0.15 above the radio's origin. With no listener found, the old gain
            // and cutoff stay.
            AudioListener heard = Listener();
            if (heard != null)
            {
                Vector3 from = transform.position + Vector3.up * 0.15f;
                Vector3 toward = heard.transform.position;

                if (Time.unscaledTime >= nextWallCheck || !reachKnown)
                {
                    nextWallCheck = Time.unscaledTime + 0.1f;
                    // The radio's and the listener's own roots are passed so that their own
                    // colliders are not counted as walls.
                    walls = SoundReach.CountWalls(from, toward,
                        transform.root, heard.transform.root, tuning.smallestBlocker);
                }

                float wantedGain = SoundReach.Gain(Vector3.Distance(from, toward), walls,
                    tuning.fullVolumeDistance, tuning.hearingDistance, tuning.wallVolume);
                float wantedCutoff = SoundReach.Cutoff(walls, tuning.wallCutoff);
                // The ease 1 - e^(-8 dt) closes about 12.5% of the gap per 60 fps frame, roughly
                // 63% in an eighth of a second, at any frame rate.
                float ease = reachKnown ? 1f - Mathf.Exp(-8f * Time.unscaledDeltaTime) : 1f;
                reachGain   = Mathf.Lerp(reachGain, wantedGain, ease);
                reachCutoff = Mathf.Lerp(reachCutoff, wantedCutoff, ease);
                reachKnown = true;
            }

            ApplyVolume();
        }

        /// <summary>
        /// The volume and the muffle of all four speakers, held in one place.
        /// </summary>
        private void ApplyVolume()
        {
            if (speaker == null) return;

            // For example, volume 0.8, pocket 0.3 and reach 0.5 give 0.12, which each station then
            // scales by its dial signal.
            float level = tuning.volume * placeVolume * reachGain;
            speaker.volume = level * dial.Signal(MusicStation);

            float cutoff = Mathf.Min(placeCutoff, reachCutoff);
            // The 22000 defaults sit above 21900, so the filters stay off until a place or a wall
            // lowers the cutoff.
            bool muffled = cutoff < 21900f;
            muffle.enabled = muffled;
            muffle.cutoffFrequency = cutoff;

            // Returns early until Awake has built the child speakers.
            if (recordSpeaker == null) return;
            recordSpeaker.volume = level * tuning.recordsVolume * dial.Signal(RecordStation);
            broadcastSpeaker.volume = broadcast != null
                ? level * tuning.broadcastVolume * dial.Signal(BroadcastStation) : 0f;
            staticSpeaker.volume = level * tuning.staticVolume * StaticLevel();
            recordMuffle.enabled = broadcastMuffle.enabled
                = staticMuffle.enabled = muffled;
            recordMuffle.cutoffFrequency = broadcastMuffle.cutoffFrequency
                = staticMuffle.cutoffFrequency = cutoff;
        }

        /// <summary>
        /// The static between stations, and the broadcast's own crackle while it
        /// is on.
        /// </summary>
        private float StaticLevel()
        {
            // The higher of the dial's between-station static and the broadcast's crackle, which
            // grows with the broadcast signal and only while the broadcast is on.
            float level = dial.Static;
            if (broadcast != null && recordsOn)
                level = Mathf.Max(level, RadioDial.Crackle(tuning.broadcastCrackle, InCellar)
                    * dial.Signal(BroadcastStation));
            return level;
        }

        private bool InCellar
        {
            // Anything lower than half a metre below world zero counts as the cellar for the
            // crackle.
            get { return transform.position.y < -0.5f; }
        }

        private void UpdateBroadcast()
        {
            // VoiceDub.Pick picks the clip actually played for the broadcast; a null or empty
            // result stops the speaker.
            AudioClip clip = VoiceDub.Pick(broadcast);
            if (clip == null || !recordsOn || !(dial.Signal(BroadcastStation) > 0f) || !(clip.length > 0f))
            {
                if (broadcastSpeaker.isPlaying) broadcastSpeaker.Stop();
                return;
            }

            // The clock modulo the clip length puts every client at the same point. Starts are
            // clamped to 0.05 s before the end.
            float at = (float)(NightClock % clip.length);
            if (broadcastSpeaker.clip != clip || !broadcastSpeaker.isPlaying)
            {
                broadcastSpeaker.clip = clip;
                broadcastSpeaker.time = Mathf.Min(at, clip.length - 0.05f);
                broadcastSpeaker.Play();
                return;
            }

            // It loops, so the gap is measured both ways round.
            float gap = Mathf.Abs(broadcastSpeaker.time - at);
            if (Mathf.Min(gap, clip.length - gap) > 1f)
                broadcastSpeaker.time = Mathf.Min(at, clip.length - 0.05f);
        }

        private void UpdateRecords()
        {
            int index;
            float position;
            if (!recordsOn || records == null || !(dial.Signal(RecordStation) > 0f)
                || !RadioDial.Locate(NightClock, recordLengths, out index, out position))
            {
                if (recordSpeaker.isPlaying) recordSpeaker.Stop();
                return;
            }

            // A record with no clip leaves the speaker as it is this frame.
            AudioClip clip = records.records[index].clip;
            if (clip == null) return;

            // When the clock moves into the next record the clip differs, so it restarts at that
            // record's position.
            if (recordSpeaker.clip != clip || !recordSpeaker.isPlaying)
            {
                recordSpeaker.clip = clip;
                recordSpeaker.time = Mathf.Min(position, clip.length - 0.05f);
                recordSpeaker.Play();
                return;
            }

            // Drift over a second is pulled back; records do not loop, so this gap is only
            // measured one way.
            if (Mathf.Abs(recordSpeaker.time - position) > 1f)
                recordSpeaker.time = Mathf.Min(position, clip.length - 0.05f);
        }

        private void UpdateStatic()
        {
            // The static source plays only while its level is above 0.001; its volume is set in
            // ApplyVolume.
            bool wanted = StaticLevel() > 0.001f;
            if (wanted && !staticSpeaker.isPlaying) staticSpeaker.Play();
            else if (!wanted && staticSpeaker.isPlaying) staticSpeaker.Stop();
        }

        private AudioListener Listener()
        {
            // A cached listener that is still active is used without searching.
            if (listener != null && listener.isActiveAndEnabled) return listener;
            // Between searches it returns null, so a missing listener costs at most one scene
            // search every 0.5 s.
            if (Time.unscaledTime < nextListenerSearch) return null;

            nextListenerSearch = Time.unscaledTime + 0.5f;
            listener = null;
            foreach (AudioListener found in FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
            {
                if (found.isActiveAndEnabled)
                {
                    listener = found;
                    break;
                }
            }
            return listener;
        }

        private void ReadButtons()
        {
            // Without usable input, or while the input reports Held, and when not in the hand, no
            // keys are read and the key wind drops to 0.
            if (carrierInput == null || !carrierInput.enabled || carrierInput.Held)
            {
                keyWind = 0f;
                return;
            }
            if (Place != RadioPlace.InHand)
            {
                keyWind = 0f;
                return;
            }

            // Both tune keys in one frame cancel out. Fast forward wins over rewind below.
            if (carrierInput.RadioTuneDownPressedThisFrame) Tune(-1);
            if (carrierInput.RadioTuneUpPressedThisFrame) Tune(1);
            if (carrierInput.RadioPreviousPressedThisFrame) Press(RadioButton.Previous);
            if (carrierInput.RadioPlayPressedThisFrame) Press(RadioButton.Play);
            if (carrierInput.RadioPausePressedThisFrame) Press(RadioButton.Pause);
            if (carrierInput.RadioStopPressedThisFrame) Press(RadioButton.Stop);
            if (carrierInput.RadioNextPressedThisFrame) Press(RadioButton.Next);

            keyWind = carrierInput.RadioFastForwardHeld ? 1f : carrierInput.RadioRewindHeld ? -1f : 0f;
            if (dial.Target != MusicStation) keyWind = 0f;
        }

        void Update()
        {
            // Music is paused so it resumes where it stopped, while the clock-driven stations are
            // stopped and resync on return. Clearing startedSpeaker keeps the paused clip from
            // being taken as finished and skipped.
            if ((!GameManager.IsPlaying && !GameManager.Online) || GameManager.WaitingForEveryone)
            {
                if (speaker.isPlaying)
                {
                    speaker.Pause();
                    pausedForGame = true;
                }
                if (recordSpeaker.isPlaying) recordSpeaker.Stop();
                if (broadcastSpeaker.isPlaying) broadcastSpeaker.Stop();
                if (staticSpeaker.isPlaying) staticSpeaker.Stop();
                startedSpeaker = false;
                return;
            }
            if (pausedForGame) pausedForGame = false;

            // The server state is followed before the keys are read, so this frame's presses act
            // on top of it, and TellTheSong after them reports those presses the same frame.
            if (Online) FollowTheServer();
            UpdateReach();
            if (GameManager.IsPlaying) ReadButtons();
            if (Online) TellTheSong();

            // Uses scaled time, unlike the network and reach timers.
            soloClock += Time.deltaTime;
            dial.Tick(Time.deltaTime, tuning.dialSpeed);
            UpdateRecords();
            UpdateBroadcast();
            UpdateStatic();
            ApplyVolume();

            // Without songs the playlist is never ticked or loaded.
            if (!playlist.HasSongs) return;
            playlist.Tick(Time.deltaTime, CurrentWind * tuning.windSpeed);
            LoadSongIfNeeded();
            FollowPlaylist();
        }

        private void LoadSongIfNeeded()
        {
            // One load at a time. A radio that is put down and stopped does not load.
            if (loading || loadedTrack == playlist.Track) return;
            if (!IsCarried && playlist.State == RadioState.Stopped) return;

            int track = playlist.Track;
            if (givenClips != null)
            {
                UseClip(track, givenClips[track]);
                return;
            }

            loading = true;
            // The callback keeps the track it was started for. A failed load reports a length of 0
            // to the playlist.
            StartCoroutine(RadioSongs.Load(songFiles[track], clip =>
            {
                loading = false;
                // Guards against the radio being destroyed while the file loaded.
                if (this == null) return;
                if (clip == null)
                {
                    playlist.SongLoaded(track, 0f);
                    return;
                }
                UseClip(track, clip);
            }));
        }

        /// <summary>
        /// Unloads first, so the old file clip is freed before the new one is taken.
        /// </summary>
        private void UseClip(int track, AudioClip clip)
        {
            UnloadSong();
            speaker.clip = clip;
            loadedTrack = track;
            playlist.SongLoaded(track, clip.length);
        }

        private void UnloadSong()
        {
            if (speaker == null) return;
            speaker.Stop();
            AudioClip old = speaker.clip;
            speaker.clip = null;
            loadedTrack = -1;
            // Only clips loaded from files are destroyed; given clips are not this radio's to
            // free.
            if (old != null && givenClips == null) Destroy(old);
        }

        /// <summary>
        /// The speaker runs only when the loaded track matches, the playlist is not waiting, it is
        /// playing and not winding. Otherwise it is stopped if the playlist stopped, else paused.
        /// </summary>
        private void FollowPlaylist()
        {
            bool ready = loadedTrack == playlist.Track && !playlist.Waiting && speaker.clip != null;
            if (!ready || playlist.State != RadioState.Playing || CurrentWind != 0f)
            {
                startedSpeaker = false;
                if (speaker.isPlaying)
                {
                    if (playlist.State == RadioState.Stopped) speaker.Stop();
                    else speaker.Pause();
                }
                return;
            }

            float position = playlist.Position;
            // The clip it started has played to its end.
            if (!speaker.isPlaying && startedSpeaker && speaker.clip == playingClip)
            {
                startedSpeaker = false;
                playlist.Next();
                return;
            }

            if (!speaker.isPlaying)
            {
                // It does not start within 0.05 s of the end, to avoid starting at the end.
                if (position < speaker.clip.length - 0.05f)
                {
                    speaker.time = position;
                    speaker.Play();
                    startedSpeaker = true;
                    playingClip = speaker.clip;
                }
            }
            else if (Mathf.Abs(speaker.time - position) > 0.5f)
            {
                speaker.time = Mathf.Min(position, speaker.clip.length - 0.05f);
            }
            else
            {
                playlist.Correct(speaker.time);
            }
        }

        void OnDisable()
        {
            // Frees the lighter's off hand if it is disabled while held.
            if (carrierLighter != null) carrierLighter.OffHandBusy = false;
        }

        private static bool Online
        {
            get { return GameManager.Online && CoopRun.Instance != null && CoopRun.Instance.IsSpawned; }
        }

        private static ulong Me
        {
            // Without a network manager this is ulong.MaxValue, the same value used for "no one".
            get { return NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : ulong.MaxValue; }
        }

        /// <summary>
        /// Whether THIS client is the one the server lets run the songs.
        /// </summary>
        public bool RunsTheSongs
        {
            get { return Online && CoopRun.Instance.Radio.Value.controller == Me; }
        }

        /// <summary>
        /// Every frame it reads the server's value. A new version restarts the song clock and
        /// forces the checks below.
        /// </summary>
        private void FollowTheServer()
        {
            RadioNet state = CoopRun.Instance.Radio.Value;
            bool changed = state.version != seenVersion;
            seenVersion = state.version;
            if (changed) songSaidAt = Time.unscaledTime;

            RadioPlace place = (RadioPlace)state.place;
            if (state.carrier == Me)
            {
                // Picks it up when the server names this client, unless this client put it down at
                // that same version.
                if (carrier == null && state.version != putDownAtVersion)
                    PickUp(LocalPlayer.Interactor);
                followingCarrier = ulong.MaxValue;
            }
            else if (state.carrier != ulong.MaxValue)
            {
                NetPlayer other = NetPlayer.Of(state.carrier);
                // Re-attached when the version changes, the followed carrier changes, or the place
                // differs. carrier stays null, so local keys and the HUD do not apply.
                if (other != null && (changed || followingCarrier != state.carrier || Place != place))
                {
                    if (carrierLighter != null && carrier != null) carrierLighter.OffHandBusy = false;
                    carrier = null;
                    carrierInput = null;
                    carrierEyes = other.Head != null ? other.Head : other.transform;
                    carrierLighter = other.LighterTransform != null
                        ? other.LighterTransform.GetComponent<LighterController>() : null;
                    foreach (var col in colliders) col.enabled = false;
                    // A carried state that says PutDown is shown in the hand.
                    Hold(place == RadioPlace.PutDown ? RadioPlace.InHand : place);
                    followingCarrier = state.carrier;
                }
            }
            else if (changed || IsCarried)
            {
                followingCarrier = ulong.MaxValue;
                // 0.0004 is 2 cm squared: smaller differences leave it where it is.
                if (IsCarried || (transform.position - state.position).sqrMagnitude > 0.0004f)
                    PutDown(state.position, Quaternion.Euler(0f, state.yaw, 0f));
            }

            // The controller keeps its own dial and playlist; with no controller nothing is
            // synced.
            if (state.controller == Me || state.controller == ulong.MaxValue) return;

            dial.Follow(state.station, !heardDial);
            heardDial = true;
            recordsOn = state.recordsOn;

            if (!playlist.HasSongs) return;
            // While playing, the position moves on from when the version was seen: 30 s reported
            // 1.2 s ago gives 31.2.
            float position = state.songPosition
                + (state.state == (int)RadioState.Playing ? Time.unscaledTime - songSaidAt : 0f);
            // Resyncs on a new version, a different track or state, or drift over 0.75 s.
            if (changed || playlist.Track != state.track || (int)playlist.State != state.state
                || Mathf.Abs(playlist.Position - position) > 0.75f)
                playlist.Set(state.track, position, (RadioState)state.state);
        }

        private void TellTheSong()
        {
            // Reports on any track, state, station or switch change, every 0.2 s while winding,
            // once when winding stops, and at least every 2 s.
            if (!RunsTheSongs) return;

            bool changed = playlist.Track != reportedTrack || playlist.State != reportedState
                || dial.Target != reportedStation || recordsOn != reportedRecordsOn;
            bool winding = CurrentWind != 0f && Time.unscaledTime >= nextWindReport;
            bool stoppedWinding = wasWinding && CurrentWind == 0f;
            wasWinding = CurrentWind != 0f;
            if (!changed && !winding && !stoppedWinding && Time.unscaledTime < nextSongReport) return;

            nextWindReport = Time.unscaledTime + 0.2f;
            nextSongReport = Time.unscaledTime + 2f;
            reportedTrack = playlist.Track;
            reportedState = playlist.State;
            reportedStation = dial.Target;
            reportedRecordsOn = recordsOn;
            CoopRun.Instance.AskRadioSong(playlist.Track, playlist.Position, playlist.State, dial.Target, recordsOn);
        }

        private void TellServerWhereItIs()
        {
            if (!Online) return;
            // Records the version current at a local drop, which FollowTheServer checks before
            // picking it up again.
            if (!IsCarried) putDownAtVersion = CoopRun.Instance.Radio.Value.version;
            CoopRun.Instance.AskRadioPlace(Place, transform.position, transform.eulerAngles.y);
        }

        void OnDestroy()
        {
            // Frees a clip loaded from a file; given clips are left alone.
            if (givenClips == null && speaker != null && speaker.clip != null)
                Destroy(speaker.clip);
        }

        void OnGUI()
        {
            // Drawn only for the local carrier while playing, with the HUD shown and not watching
            // a friend.
            if (!IsCarried || carrier == null || !GameManager.IsPlaying || !GameSettings.ShowHud
                || DownedView.WatchingAFriend) return;

            float scale = UiStyle.Scale;
            float width = 560f * scale;
            // The plate sits in the bottom-right corner, taller in the hand to fit two key lines.
            float height = (Place == RadioPlace.InHand ? 92f : 56f) * scale;
            Rect plate = new Rect(Screen.width - width - 30f * scale, Screen.height - height - 30f * scale, width, height);
            UiStyle.Plate(plate, 0f, true, 0.92f);

            string status;
            // Heavy static wins over every station. Then the nearest station picks the text, and
            // music shows track, time and mode.
            if (dial.Static > 0.5f)
            {
                status = Texts.T("Tuning...   (static)");
            }
            else if (dial.Nearest == RecordStation)
            {
                status = StationName(RecordStation) + ":  " + (recordsOn ? RecordTitle : Texts.T("(off)"));
            }
            else if (dial.Nearest == BroadcastStation)
            {
                status = StationName(BroadcastStation) + (recordsOn ? "" : ":  " + Texts.T("(off)"));
            }
            else if (!playlist.HasSongs)
            {
                status = Texts.F("Your music: no songs. Put .wav, .ogg or .mp3 files in the {0} folder next to the game.",
                    new object[] { RadioSongs.FolderName });
            }
            else
            {
                string mode = Texts.T(playlist.Waiting ? "loading"
                    : CurrentWind > 0f ? "fast forward"
                    : CurrentWind < 0f ? "rewind"
                    : playlist.State.ToString().ToLowerInvariant());
                // The length shows as -:-- until the song has loaded.
                string length = playlist.Waiting ? "-:--" : Clock(playlist.Length);
                // Track numbers are shown counting from 1.
                status = string.Format("{0}/{1}  {2}   {3} / {4}   ({5})",
                    playlist.Track + 1, playlist.TrackCount, SongTitle, Clock(playlist.Position), length, mode);
            }
            GUI.Label(new Rect(plate.x + 22f * scale, plate.y + 6f * scale, plate.width - 44f * scale, 40f * scale), status,
                UiStyle.Text(UiStyle.Face.Typed, 17, UiStyle.Pale, TextAnchor.MiddleLeft, FontStyle.Normal));

            string keys;
            if (Place != RadioPlace.InHand)
            {
                keys = Texts.F("In your bag.   {0}, then Hold, to take it out", new object[] { K(GameKey.Bag) });
            }
            else if (dial.Target != MusicStation)
            {
                keys = Texts.F("{0} on  {1} off  {2} off      {3} tune the dial\n{4} into the bag   {5} put down",
                    new object[] { K(GameKey.RadioPlay), K(GameKey.RadioPause), K(GameKey.RadioStop), TuneKeys,
                        K(GameKey.PutAway), K(GameKey.Drop) });
            }
            else
            {
                keys = Texts.F("{0} back  {1} rewind  {2} play  {3} pause  {4} stop  {5} forward  {6} next\n{7} tune the dial   {8} into the bag   {9} put down",
                    new object[] { K(GameKey.RadioPrevious), K(GameKey.RadioRewind), K(GameKey.RadioPlay),
                        K(GameKey.RadioPause), K(GameKey.RadioStop), K(GameKey.RadioFastForward), K(GameKey.RadioNext),
                        TuneKeys, K(GameKey.PutAway), K(GameKey.Drop) });
            }
            GUI.Label(new Rect(plate.x + 22f * scale, plate.y + (Place == RadioPlace.InHand ? 40f : 30f) * scale,
                    plate.width - 44f * scale, 50f * scale), keys,
                UiStyle.Text(UiStyle.Face.Typed, 14, UiStyle.Muted, TextAnchor.UpperLeft, FontStyle.Normal));
        }

        private static string K(GameKey key)
        {
            return KeyBindings.Key(key);
        }

        private static string TuneKeys
        {
            get { return K(GameKey.RadioTuneDown) + " " + K(GameKey.RadioTuneUp); }
        }

        private static string Clock(float seconds)
        {
            // Floors the seconds and clamps negatives to 0: 125.7 gives "2:05".
            int whole = Mathf.Max(0, Mathf.FloorToInt(seconds));
            return (whole / 60).ToString() + ":" + (whole % 60).ToString("00");
        }
    }
}
