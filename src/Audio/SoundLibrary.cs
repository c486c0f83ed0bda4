/*
 * Holds every clip the game references as one editable asset, grouped by what the clips are for,
 * and turns requests into clips with fallbacks. DubOf maps an English clip to its recording in
 * another language by clip name, through an index it builds lazily and rebuilds when the dub
 * lists' sizes change. NameFor picks the figure's call for a character. StepsFor and
 * CreatureStepsFor walk a floor's SurfaceRules.Fallback chain until some floor has recordings.
 * Pick then chooses one clip from a list. OnEnable and OnDisable register the asset with VoiceDub
 * only while it is enabled.
 */
using System;
using System.Collections.Generic;
using Husk.Core;
using UnityEngine;

namespace Husk.Audio
{
    // Every sound the game can play, kept in one asset, so no sound is a hard-coded reference. The clips that fit are
    // assigned here.
    //
    // An empty clip or list is silence for now, so everything that uses this library has to cope with an empty slot.
    //
    // To make one: right-click in Project > Create > HUSK > Sound Library, then fill it in.
    [CreateAssetMenu(menuName = "HUSK/Sound Library", fileName = "SoundLibrary")]
    public class SoundLibrary : ScriptableObject
    {
        [Header("The house")]
        [Tooltip("Long recordings of wind, looped quietly all the time.")]
        public AudioClip[] wind;
        [Tooltip("The house's doors creaking open and shut: real CC0 recordings (Audio/Library/Doors/Door_Creak_N; owner, 2026-11-23: \"Real recordings\"). Empty: the first pack's creaks (Audio/DoorCreaks).")]
        public AudioClip[] doorCreaks;
        [Tooltip("A wooden drawer sliding (Audio/Library/Furniture/Drawer_N, the short takes): a drawer opening or shutting (ShutPlaceSounds). Empty: made in code.")]
        public AudioClip[] drawerSounds;
        [Tooltip("A wooden wardrobe's door (Audio/Library/Furniture/Wardrobe_N): a wardrobe, a cupboard and, lower, a chest's lid (ShutPlaceSounds). Empty: made in code.")]
        public AudioClip[] wardrobeSounds;
        [Tooltip("A grandfather clock ticking, a seamless loop (Audio/Library/Ambience/Grandfather_Clock_Loop): the clock in the library (GrandfatherClock).")]
        public AudioClip grandfatherClock;
        [Tooltip("Dry leaves: the corn brushing against the windows.")]
        public AudioClip[] leaves;

        [Header("Footsteps (the sound overhaul, 2026-11-23: real CC0 recordings, " +
                "Audio/Footsteps/<floor>; tools/fetch-step-sounds.mjs)")]
        [Tooltip("The players' steps, one entry per kind of floor: walking, running, crouching and landing. A " +
                 "floor or a kind with none falls back (SurfaceRules.Fallback: tile to concrete, corn to grass " +
                 "and so on; running and crouching to walking).")]
        public SurfaceSteps[] footsteps;
        [Tooltip("The figure's and the creatures' own steps, by floor (Audio/Creatures/Steps/<creature>/" +
                 "<floor>_N.wav): heavier, wetter, with claws on wood, dragging in the corn.")]
        public CreatureStepSet[] creatureSteps;
        [Tooltip("Old floorboards creaking under a foot (Audio/Library/Wood/Floorboard_Creak_N): played now and " +
                 "then with a step on a loose board (SurfaceMarker.creaky).")]
        public AudioClip[] floorboardCreaks;

        [Header("Footsteps (the first pack's single steps; used only for a floor with no new recordings)")]
        public AudioClip[] stepsWood;
        public AudioClip[] stepsCarpet;
        public AudioClip[] stepsLinoleum;
        public AudioClip[] stepsDirt;

        [Header("The figure")]
        public AudioClip[] growls;
        public AudioClip voiceICanSeeYou;
        public AudioClip voiceLaughing;
        [Tooltip("The figure calling Andrew's name. Playing alone this is the name it calls; the other characters' names are in Name Calls.")]
        public AudioClip voiceName;
        public AudioClip voiceDontTouchMyCorn;
        public AudioClip voiceHurt;

        [Header("The figure's other lines (the owner's recordings, 2026-11-20)")]
        [Tooltip("\"Stay.\" While it watches you from a distance.")]
        public AudioClip voiceStay;
        [Tooltip("\"Don't go.\" When you are by the front door.")]
        public AudioClip voiceDontGo;
        [Tooltip("\"Come closer.\" As it starts to walk towards you.")]
        public AudioClip voiceComeCloser;
        [Tooltip("\"Where are you going?\" When you run.")]
        public AudioClip voiceWhereAreYouGoing;
        [Tooltip("\"Found you.\" When it catches you.")]
        public AudioClip voiceFoundYou;
        [Tooltip("A slow, rattling breath with no words. When it is close but you cannot see it.")]
        public AudioClip voiceBreath;
        [Tooltip("The figure calling each character by name: one recording for every character (the file is "
                 + "Monster/MonsterSaying<their name>.wav; AudioBuilder fills this in from the character roster).")]
        public NameCall[] nameCalls;

        [Header("The soldiers at the checkpoints (the owner's recordings, 2026-11-20; each list is one line, " +
                "said several ways: calm first, shouting last)")]
        [Tooltip("\"Stop right there!\"")]
        public AudioClip[] soldierHalt;
        [Tooltip("\"This road is closed. Go back.\"")]
        public AudioClip[] soldierRoadClosed;
        [Tooltip("\"Turn back!\"")]
        public AudioClip[] soldierTurnBack;
        [Tooltip("\"Back up. Now.\"")]
        public AudioClip[] soldierBackUp;
        [Tooltip("\"Get back inside.\"")]
        public AudioClip[] soldierGetInside;
        [Tooltip("\"Go home!\"")]
        public AudioClip[] soldierGoHome;
        [Tooltip("\"I said turn back!\"")]
        public AudioClip[] soldierTurnBackAngry;
        [Tooltip("\"Last warning. Turn back.\"")]
        public AudioClip[] soldierLastWarning;
        [Tooltip("A slow breath through a gas mask, heard close to a soldier. Louder than it was recorded (see tools/import-sound-pack.mjs).")]
        public AudioClip soldierBreathing;
        [Tooltip("Short handset chatter, heard faintly near the checkpoints.")]
        public AudioClip[] radioChatter;
        [Tooltip("A rifle fired once into the air: the last warning. Four single shots of an AR-15 (Audio/Military/WarningShots; CC0, see ASSETS.md). The distant gunfire's bursts of single shots are made of these too.")]
        public AudioClip[] warningShots;
        [Tooltip("Recorded bursts of gunfire far away, for the distant gunfire at the edge of the map (Audio/Military/Gunfire; CC0, see ASSETS.md).")]
        public AudioClip[] distantGunfire;

        [Header("The outer zones at night (free CC0 recordings, 2026-11-20; Audio/Zones; see ASSETS.md; played by ZoneAmbience)")]
        [Tooltip("Creek: water over stones. A loop heard all over the creek's side of the map.")]
        public AudioClip creekWater;
        [Tooltip("Creek: frogs at night. A loop.")]
        public AudioClip creekFrogs;
        [Tooltip("Crickets in a field at night, a seamless loop (Audio/Library/Ambience/Crickets_Field_Loop): soft, in the forest, the prairie and the airstrip (owner, 2026-11-23: \"Crickets outside\"). They go quiet near a creature.")]
        public AudioClip cricketsField;
        [Tooltip("Crickets by a creek at night, a seamless loop (Audio/Library/Ambience/Crickets_Creek_Loop): soft, in the creek zone.")]
        public AudioClip cricketsCreek;
        [Tooltip("Forest: wind in the pines. A loop heard all over the forest.")]
        public AudioClip forestWind;
        [Tooltip("Forest: a branch or a trunk creaking, now and then, close by.")]
        public AudioClip[] forestCreaks;
        [Tooltip("Forest: an owl, far off, now and then.")]
        public AudioClip[] forestOwls;
        [Tooltip("Prairie: wind in the grass. A loop heard all over the prairie.")]
        public AudioClip prairieWind;
        [Tooltip("Prairie: the windmill's clank. A loop that plays from the windmill, fading with distance.")]
        public AudioClip prairieWindmill;
        [Tooltip("Airstrip: a loose sheet of the hangar's roof in the wind. A loop that plays from the hangar.")]
        public AudioClip airstripSheet;
        [Tooltip("Airstrip: the windsock flapping. A loop that plays from the windsock.")]
        public AudioClip airstripWindsock;

        [Header("The Cessna (hooks for the game loop to call: PlaneSounds)")]
        [Tooltip("Tools on metal, one after another for as long as the repair is held.")]
        public AudioClip[] planeTools;
        [Tooltip("A click for each part or seat fitted.")]
        public AudioClip[] planeClicks;
        [Tooltip("The engine catching and settling to an idle.")]
        public AudioClip planeEngineStart;
        [Tooltip("Flying out: the engine starting, the run-up, the take-off roll and the climb away, in one recording.")]
        public AudioClip planeFlyOut;

        [Header("Dubbed voices (0.33.0; VoiceDub)")]
        [Tooltip("The figure's, the soldiers' and the radio's lines recorded in another language, each with the same name as "
                 + "the English recording (Audio/Voices/<language>/...). Build Voice Lines fills it in. A line with no recording "
                 + "in the player's language plays in English.")]
        public Dub[] dubs;
        // Built from the clips and kept: DubOf runs for every line that plays, and searching the whole table each time would be slow.
        private Dictionary<string, Dictionary<string, AudioClip>> dubIndex;
        /// <summary>
        /// -1 marks an index never built; DubOf compares it with the shape worked out from the
        /// current dub lists.
        /// </summary>
        private int dubIndexShape = -1;

        [Header("V's dog")]
        [Tooltip("V's dog's short, cute barks (Audio/DogBarks; CC0, see ASSETS.md). For when V pets him.")]
        public AudioClip[] dogBarks;

        // While the library is loaded, VoiceDub knows about it.
        void OnEnable()
        {
            // Paired with Unregister in OnDisable, so each enable of the asset has a matching
            // removal.
            VoiceDub.Register(this);
        }

        void OnDisable()
        {
            VoiceDub.Unregister(this);
        }

        // The recording of a line in the player's language, or null (0.33.0). Every dubbed clip has the same name as the
        // English one, so the lookup is by clip name within that language's clips. The index is rebuilt when the dub lists change.
        public AudioClip DubOf(AudioClip english, string language)
        {
            // Nothing to look up: null means there is no dub, and no index is built.
            if (english == null || dubs == null || dubs.Length == 0) return null;
            // The shape folds each entry's clip count plus one (0 for a null entry or list) as
            // shape*31+n. For two dubs with 3 and 0 clips it is 0*31+4=4, then 4*31+1=125. Only
            // counts enter, so swapping a clip while keeping every count leaves the shape, and the
            // index, unchanged.
            int shape = 0;
            foreach (Dub dub in dubs)
                shape = shape * 31 + (dub == null || dub.clips == null ? 0 : dub.clips.Length + 1);
            if (dubIndex == null || dubIndexShape != shape)
            {
                dubIndexShape = shape;
                dubIndex = new Dictionary<string, Dictionary<string, AudioClip>>();
                foreach (Dub dub in dubs)
                {
                    if (dub == null || dub.clips == null || string.IsNullOrEmpty(dub.language)) continue;
                    // Clip names are matched without regard to case, but the language key is
                    // matched exactly. Several Dub entries for one language merge into one map,
                    // and a repeated clip name keeps the later clip.
                    if (!dubIndex.TryGetValue(dub.language, out var map)) dubIndex[dub.language] = map = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
                    foreach (var clip in dub.clips) if (clip != null) map[clip.name] = clip;
                }
            }
            // Null when the language or the clip name is absent, and also when the "dub" is the
            // English clip itself.
            return dubIndex.TryGetValue(language, out var lines) && lines.TryGetValue(english.name, out var dubbed) && dubbed != english ? dubbed : null;
        }

        // The figure calling a character by name (0.33.23). No character, or "andrew" with no name call of its own, gets
        // voiceName, so an older library keeps working.
        public AudioClip NameFor(string characterId)
        {
            // No character given: the figure's default name call.
            if (string.IsNullOrEmpty(characterId)) return voiceName;
            if (nameCalls != null)
                foreach (var call in nameCalls)
                    if (call != null && call.clip != null && string.Equals(call.character, characterId, StringComparison.OrdinalIgnoreCase))
                        return call.clip;
            // Any other character without a name call has none.
            if (!string.Equals(characterId, "andrew", StringComparison.OrdinalIgnoreCase)) return null;
            // Only andrew reaches here; the comparison above returns null for every other id.
            return voiceName;
        }

        // A player's walking steps on a floor.
        public AudioClip[] StepsFor(SurfaceType surface)
        {
            // Walking steps, with the floor actually used thrown away.
            return StepsFor(surface, StepKind.Walk, out _);
        }

        // A player's steps of one kind on a floor: the floor's own recordings, then its fallback floors' (running and
        // crouching fall back to walking on the same floor first). A landing does not fall back to another floor and has
        // no old single steps. Nothing found: the first pack's single steps, wood if that floor has none.
        public AudioClip[] StepsFor(SurfaceType surface, StepKind kind, out SurfaceType found)
        {
            SurfaceType floor = surface;
            // Visits at most eight floors, the requested one and seven fallbacks, whatever
            // SurfaceRules.Fallback returns.
            for (int hop = 0; hop < 8; hop++)
            {
                AudioClip[] clips = Own(floor, kind);
                // Run and crouch try walking on the same floor before moving on. For example, Run
                // on Tile with only tile walking steps returns those, with found = Tile.
                if (!Has(clips) && kind != StepKind.Walk && kind != StepKind.Land) clips = Own(floor, StepKind.Walk);
                if (Has(clips))
                {
                    found = floor;
                    return clips;
                }
                // A landing is looked for on the requested floor only.
                if (kind == StepKind.Land) break;
                floor = SurfaceRules.Fallback(floor);
            }
            // With no recordings anywhere on the chain, found reports the requested floor, not a
            // fallback.
            found = surface;
            // Landings have no old single steps, so the caller gets null.
            if (kind == StepKind.Land) return null;
            AudioClip[] single;
            // The old list is chosen by the requested surface, not by any fallback floor.
            switch (surface)
            {
                case SurfaceType.Carpet:
                    single = stepsCarpet;
                    break;
                case SurfaceType.Linoleum:
                case SurfaceType.Tile:
                    single = stepsLinoleum;
                    break;
                case SurfaceType.Wood:
                case SurfaceType.Concrete:
                case SurfaceType.Metal:
                    single = stepsWood;
                    break;
                default:
                    single = stepsDirt;
                    break;
            }
            // Returns stepsWood when the chosen old list is null or empty.
            return Has(single) ? single : stepsWood;
        }

        /// <summary>
        /// The first SurfaceSteps entry for the floor decides, even when its list for this kind is
        /// empty. Any value other than Run, Crouch or Land reads walk.
        /// </summary>
        AudioClip[] Own(SurfaceType surface, StepKind kind)
        {
            if (footsteps == null) return null;
            foreach (var steps in footsteps)
            {
                if (steps == null || steps.surface != surface) continue;
                switch (kind)
                {
                    case StepKind.Run: return steps.run;
                    case StepKind.Crouch: return steps.crouch;
                    case StepKind.Land: return steps.land;
                    default: return steps.walk;
                }
            }
            return null;
        }

        // A creature's steps on a floor, falling back along the floors as the players' steps do; null if it has none.
        public AudioClip[] CreatureStepsFor(string creature, SurfaceType surface, out SurfaceType found)
        {
            // Set before any return so found is defined even when the result is null.
            found = surface;
            if (creatureSteps == null) return null;
            foreach (var set in creatureSteps)
            {
                // Sets for other creatures or with no floors are skipped. When two sets share a
                // name and the first has nothing along the chain, the second is searched.
                if (set == null || !string.Equals(set.creature, creature, StringComparison.OrdinalIgnoreCase) || set.floors == null) continue;
                SurfaceType floor = surface;
                // The same eight-floor bound as StepsFor, with no walking substitution because
                // creature steps have no kinds.
                for (int hop = 0; hop < 8; hop++)
                {
                    foreach (var floorClips in set.floors)
                    {
                        // An entry for the floor with an empty list does not stop the search; a
                        // later entry for the same floor can still match.
                        if (floorClips != null && floorClips.surface == floor && Has(floorClips.clips))
                        {
                            found = floor;
                            return floorClips.clips;
                        }
                    }
                    floor = SurfaceRules.Fallback(floor);
                }
            }
            return null;
        }

        /// <summary>
        /// A list counts only when it is non-null and non-empty; null entries inside it still
        /// count.
        /// </summary>
        static bool Has(AudioClip[] clips)
        {
            return clips != null && clips.Length != 0;
        }

        // One clip of a list at random, or null for an empty list.
        public static AudioClip Pick(AudioClip[] clips)
        {
            // Null or empty lists give null, so callers must cope with silence.
            if (clips == null || clips.Length == 0) return null;
            // Random.Range with ints excludes the upper bound, so four clips give an index from 0
            // to 3. A null entry in the list comes back as null.
            return clips[UnityEngine.Random.Range(0, clips.Length)];
        }

        /// <summary>
        /// One floor's recordings by kind; an empty kind falls back as StepsFor describes.
        /// </summary>
        [Serializable]
        public class SurfaceSteps
        {
            public SurfaceType surface;
            public AudioClip[] walk;
            public AudioClip[] run;
            public AudioClip[] crouch;
            public AudioClip[] land;
        }

        /// <summary>
        /// One creature's steps, found by name in CreatureStepsFor, with any number of floor
        /// entries.
        /// </summary>
        [Serializable]
        public class CreatureStepSet
        {
            [Tooltip("Figure, FenceRailDog, Mimic, SkunkRiver (the folder's name).")]
            public string creature;
            public SurfaceClips[] floors;
        }

        /// <summary>
        /// The clips for one floor; used only when the list has at least one entry.
        /// </summary>
        [Serializable]
        public class SurfaceClips
        {
            public SurfaceType surface;
            public AudioClip[] clips;
        }

        /// <summary>
        /// Links a roster id, compared without regard to case, to the clip NameFor returns for it.
        /// </summary>
        [Serializable]
        public class NameCall
        {
            [Tooltip("The character's roster id: andrew, v, parker, raggy, camacho, layton, eric.")]
            public string character;
            public AudioClip clip;
        }

        /// <summary>
        /// One language's recordings, indexed by clip name in DubOf; several entries may share a
        /// language.
        /// </summary>
        [Serializable]
        public class Dub
        {
            [Tooltip("The language's code (Husk.Core.Languages): ru.")]
            public string language;
            public AudioClip[] clips;
        }

        /// <summary>
        /// Which list of a SurfaceSteps entry Own reads; Walk is also the fallback for Run and
        /// Crouch.
        /// </summary>
        public enum StepKind
        {
            Walk,
            Run,
            Crouch,
            Land,
        }
    }
}
