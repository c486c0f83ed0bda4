using System;
using System.Collections.Generic;
using Husk.Audio;
using Husk.Core;
using Husk.Items;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;
using Husk.World;
using UnityEngine;

namespace Husk.Growth
{
    /// <summary>
    /// The thing that grows. Ties the pure <see cref="GrowthSim"/> to the house: puts real streamers on
    /// the floor pieces rising between the cells, blocks doors torn apart, finds the player and plants
    /// where they are, burns growths that are standing in front of a flame and plants where the page
    /// was found, damages whoever stands in one.
    /// </summary>
    [RequireComponent(typeof(GrowthGrid))]
    public class GrowthDirector : MonoBehaviour
    {
        [SerializeField] GrowthTuning tuning;

        /// <summary>Material for the puffs of smoke when corn is burned. May be left empty (no smoke).</summary>
        [Tooltip("Material for the puffs of smoke when corn is burned. May be left empty (no smoke).")]
        [SerializeField] Material smokeMaterial;

        public GrowthGrid Grid => grid;
        public GrowthTuning Tuning => tuning;
        /// <summary>The grid as the live game would grow it right now. Readable by the sandbox tests.</summary>
        public GrowthSim Sim { get; private set; }
        /// <summary>True on a guest: the corn is only shown, the host grows it.</summary>
        public bool Following => following;
        /// <summary>The cell the player is standing in, or -1.</summary>
        public int PlayerCell { get; private set; } = -1;

        readonly List<int> targets = new();
        readonly Dictionary<ItemPickup, int> cellOfPage = new();
        /// <summary>
        /// An empty array, not null, so CellToReach can search before Start has filled it.
        /// </summary>
        ItemSpawnPoint[] spawnPoints = new ItemSpawnPoint[0];
        int exitCell = -1;

        // The same world, from another body's eyes: PlayerCell for each of them. Everything below already
        // speaks in cells, so growing “toward the player” means “toward the nearest of any of us”.
        readonly List<int> playerCells = new();

        // A dead body does not count as someone standing in corn — wherever they fall would otherwise
        // hold it forever. Where each of them last stood is a closed door until someone alive walks there.
        readonly Dictionary<ulong, int> lastGoodCell = new();
        readonly Dictionary<ulong, float> nextHitFor = new();
        readonly HashSet<ulong> wasDown = new();
        readonly Dictionary<int, CellState> changed = new();
        float nextSendAt;
        bool serving;
        bool following;
        bool sentSnapshot;

        /// <summary>On a guest: the changes last seen from the host (for the sandbox tests).</summary>
        public int UpdatesFromServer { get; private set; }

        GameManager game;
        ItemSpawner spawner;
        Transform player;
        Door exitDoor;
        float nextTargetLook = -1f;
        int seedsOwed;
        int targetItems = -1, targetDropped = -1;
        float nextHitAt;
        Husk.Player.PlayerHealth playerHealth;
        float nextSeedTime;
        AudioClip[] rustles, creaks, sizzles;
        LighterController lighter;
        ParticleSystem smoke;

        GrowthGrid grid;

        void Awake()
        {
            grid = GetComponent<GrowthGrid>();
        }

        void Start()
        {
            game = GameManager.Instance;
            spawner = FindAnyObjectByType<ItemSpawner>();
            spawnPoints = FindObjectsByType<ItemSpawnPoint>(FindObjectsSortMode.None);
            var steve = FindAnyObjectByType<Husk.Player.PlayerController>();
            if (steve != null) { player = steve.transform; playerHealth = steve.GetComponent<Husk.Player.PlayerHealth>(); }
            lighter = FindAnyObjectByType<LighterController>();
            foreach (var door in FindObjectsByType<Door>(FindObjectsSortMode.None))
                if (door.isExit) exitDoor = door;

            // Links are copied in grid.links order. SetLinkBlocked(i) and the door loop rely on
            // the sim's link i being grid.links[i].
            var links = new List<(int, int)>(grid.links.Count);
            var floors = new int[grid.cells.Count];
            foreach (var link in grid.links)
                links.Add((link.a, link.b));
            for (int i = 0; i < floors.Length; i++)
                floors[i] = grid.cells[i].floor;

            // The random source is unseeded. A guest's state comes only from the host's sends,
            // never from its own sim choices.
            Sim = new GrowthSim(grid.cells.Count, links, floors, tuning, new System.Random());
            Sim.Sprouted += OnSprouted;
            Sim.Grown += OnGrown;
            Sim.Burned += OnBurned;

            // In a session only the host grows the corn for real; everyone else is handed the bits.
            var net = CoopNetwork.Instance;
            serving = net != null && net.IsServer;
            following = net != null && !net.IsServer;
            if (serving)
            {
                // These handlers are attached only on the host and after the sound handlers. Each
                // records the latest state of a cell for the next send, and Withdrawn counts as
                // Empty.
                Sim.Sprouted += c => changed[c] = CellState.Sprouting;
                Sim.Withdrawn += c => changed[c] = CellState.Empty;
                Sim.Grown += c => changed[c] = CellState.Grown;
                Sim.Burned += c => changed[c] = CellState.Receded;
            }
            // The handlers are attached before the first plant, so any events it raises reach
            // them.
            Sim.Plant(grid.startCell);

            if (game != null)
                game.ItemCollected += OnItemCollected;

            // A headless server never builds the rustles, creaks, sizzles or smoke.
            if (CoopLaunch.IsDedicatedServer)
            {
                // The one-element arrays hold a null clip. Random.Range(0, 1) always picks it and
                // PlayAt returns on null, so nothing plays. An empty array would throw on
                // indexing. smoke and fire stay null, so OnBurned stops after the sizzle.
                rustles = creaks = sizzles = new AudioClip[1];
                return;
            }

            rustles = new[]
            {
                ProceduralAudio.Rustle("Rustle0", tuning.warningSeconds, 201),
                ProceduralAudio.Rustle("Rustle1", tuning.warningSeconds, 202),
                ProceduralAudio.Rustle("Rustle2", tuning.warningSeconds, 203),
            };
            creaks = new[] { ProceduralAudio.Creak("GrowCreak0", 211), ProceduralAudio.Creak("GrowCreak1", 212) };
            sizzles = new[]
            {
                ProceduralAudio.Sizzle("Sizzle0", 221), ProceduralAudio.Sizzle("Sizzle1", 222),
                ProceduralAudio.Sizzle("Sizzle2", 223),
            };
            BuildSmoke();
            BuildFire();
        }

        void OnDestroy()
        {
            if (game != null)
                game.ItemCollected -= OnItemCollected;
        }

        void Update()
        {
            using (FrameSpikeLog.Timed("GrowthDirector.Update")) UpdateTimed();
        }

        void UpdateTimed()
        {
            if (Sim == null) return;

            // The other end of a session: the bits the host grew and healed, on their own streamers.
            // No simulation, no targets, no flame.
            if (following)
            {
                // A guest only advances the visible state. Growth, targets, burning and damage
                // happen on the host.
                Sim.Advance(Time.deltaTime);
                return;
            }

            // No growing over the menus, or in a level that nobody is in.
            if (!GameManager.HouseActive) return;
            // A session's host grows for everyone in the house; nobody else does.
            if (serving) { ServeUpdate(); return; }
            // IsPlaying gates only the solo path. The host is gated by the run outcome in
            // ServeUpdate instead.
            if (!GameManager.IsPlaying) return;

            int cell = player != null ? grid.CellAt(player.position, 0f) : -1;
            // A cell already grown shut is not where the player is counted; the last good cell stays.
            if (cell >= 0 && Sim.State(cell) != CellState.Grown) PlayerCell = cell;
            else if (PlayerCell < 0 && player != null)
                PlayerCell = grid.NearestCell(player.position, null);

            RefreshWorldFacts();

            int found = game != null ? game.ItemsDiscovered : 0;
            bool started = found >= tuning.itemsBeforeItGrows;

            // Pages found late: plant where the page IS, not where the saying is, then grow toward him.
            if (started && seedsOwed > 0 && Time.time >= nextSeedTime)
            {
                seedsOwed--;
                nextSeedTime = Time.time + 0.35f;
                Sim.PlantSeed(PlayerCell, found, targets);
            }

            // Fire: a flame that is up chars whatever corn is touching it.
            if (lighter != null && lighter.IsBurning && player != null)
            {
                sightIgnore = player;
                // The lighter's parent supplies both the eye position and the aim direction.
                // Spraying scales the burn time by sprayBurnSpeed and limits it to sprayReach
                // within the cone.
                var aim = lighter.transform.parent;           // Eyes: the flame's muzzle and its aim
                if (lighter.IsSpraying)
                    BurnNear(lighter.transform.position, aim.position,
                             Time.deltaTime * tuning.sprayBurnSpeed, tuning.sprayReach, aim.forward);
                else
                    BurnNear(lighter.transform.position, aim.position, Time.deltaTime);
            }

            if (started) Sim.Step(Time.deltaTime, PlayerCell, found, targets);

            // Damage: only while the player is in a cell that fully grown into corn this instant.
            // It has to TOUCH - the streamers that are still coming up between cells cost nothing.
            if (player != null && game != null)
            {
                int inCorn = grid.CellAt(player.position, tuning.edgeForgiveness);
                // Both lookups, with and without edgeForgiveness, must name the same grown cell.
                // Standing where they disagree costs nothing.
                bool inGrownCorn = inCorn >= 0 && inCorn == cell && Sim.State(inCorn) == CellState.Grown;
                if (inGrownCorn && Time.time >= nextHitAt)
                {
                    nextHitAt = Time.time + tuning.secondsBetweenHits;
                    // Without a PlayerHealth, one hit kills at once.
                    if (playerHealth != null) playerHealth.Damage(tuning.damagePerHit, DeathCause.Corn);
                    else game.BeginDeath(DeathCause.Corn);
                }
            }
        }

        /// <summary>
        /// The host, with paying guests: the simulation grew for everyone already (every body counts —
        /// corn does not look at whose body it is climbing); now each body, each guest's fire taken in
        /// turn, and whoever is closer to corn than the block gets hurt — and the runner, if he
        /// stood in it. The changed bits go out ten times a second.
        /// </summary>
        void ServeUpdate()
        {
            var run = CoopRun.Instance;
            if (run == null || run.Outcome.Value != RunOutcome.None) return;

            // On the first served frame, every cell that is not empty is queued, so the first send
            // carries the whole current state to the guests.
            if (!sentSnapshot)
            {
                sentSnapshot = true;
                // Everything a guest may know yet — corn that is already up, healing, or still being
                // cooked out of the floor — is LAYS over the same hidden bits.
                for (int i = 0; i < Sim.CellCount; i++)
                    if (Sim.State(i) != CellState.Empty)
                        changed[i] = Sim.State(i);
            }

            playerCells.Clear();
            var pack = NetPlayer.All;
            foreach (var body in pack)
            {
                if (!body.IsSpawned || body.State != RunPlayerState.Up) continue;
                ulong id = body.OwnerClientId;
                int cell = grid.CellAt(body.transform.position, 0f);
                // Each body keeps its last cell that was not grown. The nearest cell is used only
                // the first time that body is seen.
                if (cell >= 0 && Sim.State(cell) != CellState.Grown) lastGoodCell[id] = cell;
                else if (!lastGoodCell.ContainsKey(id)) lastGoodCell[id] = grid.NearestCell(body.transform.position, null);
                playerCells.Add(lastGoodCell[id]);
            }
            // PlayerCell on the host is the cell of whichever live body comes first in
            // NetPlayer.All, or -1 when none is alive.
            PlayerCell = playerCells.Count > 0 ? playerCells[0] : -1;

            RefreshWorldFacts();
            int found = game != null ? game.ItemsDiscovered : 0;
            bool started = found >= tuning.itemsBeforeItGrows;

            // Pages found late: plant where the page IS, nearest body if two would plant at once,
            // then grow toward every one of them.
            if (started && seedsOwed > 0 && Time.time >= nextSeedTime)
            {
                seedsOwed--;
                nextSeedTime = Time.time + 0.35f;
                Sim.PlantSeed(playerCells, found, targets);
            }

            foreach (var body in pack)
            {
                if (!body.IsSpawned || body.State != RunPlayerState.Up) continue;
                if (!body.FlameLit || !body.FlameBurning || body.Head == null) continue;
                // Without a lighter transform, the flame is taken from the head.
                var muzzle = body.LighterTransform != null ? body.LighterTransform : body.Head;
                // Each body's own colliders are ignored while its flame is tested.
                sightIgnore = body.transform;
                if (body.FlameSpraying)
                    BurnNear(muzzle.position, body.Head.position,
                             Time.deltaTime * tuning.sprayBurnSpeed, tuning.sprayReach, body.Head.forward);
                else
                    BurnNear(muzzle.position, body.Head.position, Time.deltaTime);
            }

            if (started) Sim.Step(Time.deltaTime, playerCells, found, targets);

            // Damage per body; healing alone strikes nobody, and coming back up costs a second
            // (applied on the server for every body — the owner of a dummy guest's body is the host).
            foreach (var body in pack)
            {
                if (!body.IsSpawned) continue;
                ulong id = body.OwnerClientId;
                // A body that is not alive is remembered. When it is alive again, it gets a 2 s
                // grace before its first hit.
                if (body.State != RunPlayerState.Up) { wasDown.Add(id); continue; }
                if (wasDown.Remove(id)) nextHitFor[id] = Time.time + 2f;

                int cell = grid.CellAt(body.transform.position, 0f);
                int touching = grid.CellAt(body.transform.position, tuning.edgeForgiveness);
                // Hit timing is kept per owner id, so each body has its own secondsBetweenHits
                // clock. An id never hit has no entry and can be hit at once.
                if (touching >= 0 && touching == cell && Sim.State(touching) == CellState.Grown
                    && (!nextHitFor.TryGetValue(id, out float due) || Time.time >= due))
                {
                    nextHitFor[id] = Time.time + tuning.secondsBetweenHits;
                    run.ServerDamage(id, tuning.damagePerHit, DeathCause.Corn);
                }
            }

            // Sends happen at most every 0.1 s of unscaled time, so a changed timeScale does not
            // slow them. A cell that changed several times in between goes out once, with its
            // latest state.
            if (changed.Count > 0 && Time.unscaledTime >= nextSendAt)
            {
                nextSendAt = Time.unscaledTime + 0.1f;
                var cells = new ushort[changed.Count];
                var states = new byte[changed.Count];
                int i = 0;
                // Cell indices travel as ushort and states as byte, which holds only for grids of
                // up to 65536 cells.
                foreach (var kv in changed) { cells[i] = (ushort)kv.Key; states[i] = (byte)kv.Value; i++; }
                // The queue is cleared only after both arrays are filled, so anything changed
                // later in the frame waits for the next send.
                changed.Clear();
                run.ServerSendGrowth(cells, states);
            }
        }

        /// <summary>Every cell that is not empty, as the two arrays the snapshot rides on.</summary>
        public void Snapshot(out ushort[] cells, out byte[] states)
        {
            var c = new List<ushort>(); var s = new List<byte>();
            if (Sim != null)
                for (int i = 0; i < Sim.CellCount; i++)
                    if (Sim.State(i) != CellState.Empty) { c.Add((ushort)i); s.Add((byte)Sim.State(i)); }
            cells = c.ToArray(); states = s.ToArray();
        }

        /// <summary>
        /// The later order: the cells that changed, with the state they are in now. Applied on top of
        /// the image — order is never assumed of the transport.
        /// </summary>
        public void ApplyFromServer(ushort[] cells, byte[] states)
        {
            if (Sim == null || cells == null || states == null) return;
            UpdatesFromServer++;
            // Only pairs present in both arrays are applied. Extra entries in the longer one are
            // ignored.
            for (int i = 0; i < cells.Length && i < states.Length; i++)
                Sim.SetState(cells[i], (CellState)states[i]);
        }

        /// <summary>The facts the simulation needs from outside: doors, items, body.</summary>
        void RefreshWorldFacts()
        {
            int liveItems = spawner != null ? spawner.Items.Count : 0;
            int dropped = ThingPickup.DroppedHouseItems.Count;
            // The targets are looked at again four times a second, or at once when the number of
            // items on the floor changes.
            if (Time.time >= nextTargetLook || liveItems != targetItems || dropped != targetDropped)
            {
                nextTargetLook = Time.time + 0.25f;
                targetItems = liveItems;
                targetDropped = dropped;
                RefreshTargets();
            }

            for (int i = 0; i < grid.links.Count; i++)
            {
                var door = grid.links[i].door;
                // Only links with a door are touched. A link counts as blocked exactly while its
                // door is locked, and this is rechecked every frame.
                if (door != null) Sim.SetLinkBlocked(i, door.locked);
            }
        }

        /// <summary>
        /// Every place the corn reaches toward: the pages still in the house, dropped items, the exit.
        /// </summary>
        void RefreshTargets()
        {
            targets.Clear();

            if (spawner != null)
            {
                var items = spawner.Items;
                for (int i = 0; i < items.Count; i++)
                    if (items[i] != null)
                        targets.Add(CellToReach(items[i]));
            }

            // Dropped items are targets in their own right: the corn must never be able to lock behind
            // the player faster than the item (or his carrying of it) can clear.
            var dropped = ThingPickup.DroppedHouseItems;
            for (int i = 0; i < dropped.Count; i++)
            {
                var thing = dropped[i];
                if (thing == null) continue;
                var centre = thing.transform.position;
                int cell = grid.NearestCell(centre, null);
                if (cell < 0) continue;
                // Still cell-local, so an item put on a table in the far corner wakes nothing here.
                var gap = grid.cells[cell].centre - centre;
                // A dropped item is a target only within 1.5 m vertically and 2.5 m on the flat of
                // its nearest cell's centre. Otherwise it adds nothing.
                if (Mathf.Abs(gap.y) < 1.5f && new Vector2(gap.x, gap.z).magnitude < 2.5f)
                    targets.Add(cell);
            }

            // The exit cell is found once and kept. Until it is found it stays -1 and is searched
            // for again on each refresh.
            if (exitCell < 0 && exitDoor != null)
                exitCell = grid.NearestCell(exitDoor.transform.position + new Vector3(0.75f, 0f, 0.5f), "Entry Hall");
            if (exitCell >= 0)
                targets.Add(exitCell);
        }

        /// <summary>
        /// Every grown cell within <paramref name="reach"/> of <paramref name="flame"/>, as seen from
        /// <paramref name="eyes"/> (a ray may not be blocked to reach it), is burned; with
        /// <paramref name="onlyTowards"/> only those within a narrow cone of where the fire is aimed.
        /// Returns how many it burned. The sandbox drives this directly.
        /// </summary>
        public int BurnNear(Vector3 flame, Vector3 eyes, float dt, float reach = -1f, Vector3? onlyTowards = null)
        {
            int burned = 0;
            if (reach < 0) reach = tuning.burnReach;
            for (int i = 0; i < grid.cells.Count; i++)
            {
                if (Sim.State(i) != CellState.Grown) continue;
                var cell = grid.cells[i];

                // The band keeps only cells whose centre lies between 2.8 m below and 0.4 m above
                // the flame. With the flame at 1.5 m, that is centres from -1.3 m to 1.9 m, so a
                // floor above or below never burns.
                if (Mathf.Abs(cell.centre.y - flame.y + 1.2f) > 1.6f) continue;
                // How far the cell is from the flame: measured to its AABB, so a streamer standing
                // in it still takes the flame at its own foot.
                float dx = Mathf.Max(0f, Mathf.Abs(flame.x - cell.centre.x) - cell.halfX);
                float dz = Mathf.Max(0f, Mathf.Abs(flame.z - cell.centre.z) - cell.halfZ);
                if (dx * dx + dz * dz > reach * reach) continue;

                // The cone is about direction, not distance, and flat: the bottom streamer of a wall
                // does not need the player craned to see it.
                if (onlyTowards.HasValue)
                {
                    var to = cell.centre - eyes;
                    to.y = 0f;
                    var look = onlyTowards.Value;
                    look.y = 0f;
                    // Cells whose centre is within about 0.71 m (the square root of 0.5) on the
                    // flat are never dropped by the 28° cone. The cell the player stands in still
                    // burns when it is behind the aim.
                    if (to.sqrMagnitude > 0.5f && Vector3.Angle(look, to) > 28f) continue;
                }

                // The eye ray is what stops the player burning through a wall: it aims at the point of
                // the cell nearest the eyes, half a metre above its floor.
                var at = new Vector3(
                    Mathf.Clamp(eyes.x, cell.centre.x - cell.halfX, cell.centre.x + cell.halfX),
                    cell.centre.y + 0.5f,
                    Mathf.Clamp(eyes.z, cell.centre.z - cell.halfZ, cell.centre.z + cell.halfZ));
                // A cell that passes the reach and cone tests is still skipped if anything solid
                // lies on the ray from the eyes to its clamped near point.
                if (SomethingSolidBetween(eyes, at)) continue;

                burned++;
                Sim.Burn(i, dt);
            }
            return burned;
        }

        /// <summary>
        /// The buffer is shared and holds 16 hits. The hits are not sorted, but any hit that is not
        /// the ignored body counts as blocking, so their order does not matter.
        /// </summary>
        static readonly RaycastHit[] sightHits = new RaycastHit[16];
        Transform sightIgnore;          // whose body the streamers fire is not in their way

        /// <summary>
        /// Is there a barrier in the way? Something solid counts; the player's own body does not (the
        /// torch is held on him).
        /// </summary>
        bool SomethingSolidBetween(Vector3 from, Vector3 to)
        {
            var delta = to - from;
            // Trigger colliders never block the flame. The ray tests every layer.
            int n = Physics.RaycastNonAlloc(from, delta.normalized, sightHits, delta.magnitude,
                ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                // sightIgnore is left from the last caller, so it must be set to the body holding
                // the flame before each BurnNear call. Without it, the local player is ignored.
                var keeper = sightIgnore != null ? sightIgnore : player;
                if (keeper != null && sightHits[i].collider.transform.IsChildOf(keeper))
                    continue;
                return true;
            }
            return false;
        }

        // Smoke from anything that catches. This smoke RISES and DRIFTS, and comes out of the burning
        // CELL rather than its centre.
        void OnBurned(int cell)
        {
            PlayAt(sizzles[UnityEngine.Random.Range(0, sizzles.Length)], cell, 1f, 0.05f);
            if (smoke == null) return;
            var patch = grid.cells[cell];
            // Each burn event puts out 14 smoke puffs, 9 tongues and 22 embers, spread over the
            // cell's footprint.
            for (int i = 0; i < 14; i++)
            {
                smoke.Emit(new ParticleSystem.EmitParams
                {
                    position = patch.centre + new Vector3(
                        UnityEngine.Random.Range(-patch.halfX, patch.halfX), UnityEngine.Random.Range(0.1f, 1.1f),
                        UnityEngine.Random.Range(-patch.halfZ, patch.halfZ)),
                    velocity = new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f),
                        UnityEngine.Random.Range(0.35f, 0.8f), UnityEngine.Random.Range(-0.15f, 0.15f)),
                    startSize = UnityEngine.Random.Range(0.45f, 0.9f),
                    startLifetime = UnityEngine.Random.Range(1.6f, 2.8f),
                    rotation = UnityEngine.Random.Range(0f, 360f),
                }, 1);
            }

            // The same burst, briefly: an orange/red tongue licking up out of the cell, and embers
            // rising off it. All short-lived and fading — further fire makes more.
            if (fire == null) return;
            for (int i = 0; i < 9; i++)
                fire.Emit(new ParticleSystem.EmitParams
                {
                    position = patch.centre + new Vector3(
                        UnityEngine.Random.Range(-patch.halfX, patch.halfX) * 0.8f,
                        UnityEngine.Random.Range(0.05f, 0.9f),
                        UnityEngine.Random.Range(-patch.halfZ, patch.halfZ) * 0.8f),
                    velocity = new Vector3(UnityEngine.Random.Range(-0.1f, 0.1f),
                        UnityEngine.Random.Range(0.6f, 1.2f), UnityEngine.Random.Range(-0.1f, 0.1f)),
                    startSize = UnityEngine.Random.Range(0.18f, 0.38f),
                    startLifetime = UnityEngine.Random.Range(0.35f, 0.7f),
                    rotation = UnityEngine.Random.Range(-15f, 15f),
                    startColor = new Color(1.0f, UnityEngine.Random.Range(0.55f, 0.75f), 0.25f),
                }, 1);
            for (int i = 0; i < 22; i++)
                embers.Emit(new ParticleSystem.EmitParams
                {
                    position = patch.centre + new Vector3(
                        UnityEngine.Random.Range(-patch.halfX, patch.halfX),
                        UnityEngine.Random.Range(0.1f, 1.2f),
                        UnityEngine.Random.Range(-patch.halfZ, patch.halfZ)),
                    velocity = new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f),
                        UnityEngine.Random.Range(0.5f, 1.6f), UnityEngine.Random.Range(-0.3f, 0.3f)),
                    startSize = UnityEngine.Random.Range(0.012f, 0.028f),
                    startLifetime = UnityEngine.Random.Range(0.8f, 2f),
                    startColor = new Color(1.0f, UnityEngine.Random.Range(0.45f, 0.8f), 0.15f),
                }, 1);
        }

        ParticleSystem fire;            // flames licking up out of a burning cell
        ParticleSystem embers;

        /// <summary>The flames and embers of a burning cell, built from the smoke material; none without it.</summary>
        void BuildFire()
        {
            if (smokeMaterial == null) return;
            var material = new Material(smokeMaterial) { name = "Growth Fire (generated)" };
            // These URP settings give a transparent, additive surface (destination factor One)
            // with no depth writes, drawn one step after the default transparent queue.
            material.SetFloat("_Surface", 1);                  // transparent: additive fades to nothing
            material.SetFloat("_Blend", 2);
            material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", 1);
            material.SetFloat("_ZWrite", 0);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.SetColor("_BaseColor", Color.white);
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 1;

            var licks = new Material(material) { name = "Growth Fire Licks (generated)" };
            licks.SetTexture("_BaseMap", Core.GeneratedTextures.FlameTongues());
            fire = MakeBurst("Growth Fire", licks,
                ParticleSystemRenderMode.Billboard, -0.6f, 300,
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.12f),
                        new GradientAlphaKey(0.5f, 0.6f), new GradientAlphaKey(0f, 1f) },
                AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.4f));
            var anim = fire.textureSheetAnimation;
            anim.enabled = true;
            anim.numTilesX = 2;
            anim.numTilesY = 2;
            // frameOverTime is held at 0, so each particle keeps the random start frame it was
            // given from the 2×2 sheet.
            anim.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            anim.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.999f);

            var emberLook = new Material(material) { name = "Growth Embers (generated)" };
            emberLook.SetTexture("_BaseMap", Core.GeneratedTextures.SoftBlob());
            this.embers = MakeBurst("Growth Embers", emberLook,
                ParticleSystemRenderMode.Billboard, -0.15f, 600,
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0f, 1f) },
                AnimationCurve.Linear(0f, 1f, 1f, 0.4f));
            var sway = this.embers.noise;
            sway.enabled = true;
            sway.strength = 0.5f;
            sway.frequency = 1.2f;
            sway.scrollSpeed = 0.6f;
        }

        ParticleSystem MakeBurst(string name, Material material, ParticleSystemRenderMode mode,
            float gravity, int max, GradientAlphaKey[] alpha, AnimationCurve grow)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared right after being added and played only once it is
            // configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            // World simulation keeps emitted particles where they were emitted if the director
            // moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.gravityModifier = gravity;
            var emission = ps.emission;
            // With emission off, particles appear only through the Emit calls in OnBurned.
            emission.enabled = false;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, grow);
            var colour = ps.colorOverLifetime;
            colour.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.5f, 0.3f), 1f) }, alpha);
            colour.color = gradient;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = mode;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ps.Play();
            return ps;
        }

        void BuildSmoke()
        {
            if (smokeMaterial == null) return;
            var go = new GameObject("Growth Smoke");
            go.transform.SetParent(transform, false);
            smoke = go.AddComponent<ParticleSystem>();
            smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = smoke.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 600;
            main.startColor = new Color(0.32f, 0.30f, 0.27f, 0.55f);
            main.gravityModifier = -0.02f;
            var emission = smoke.emission;
            emission.enabled = false;
            var size = smoke.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));
            var colour = smoke.colorOverLifetime;
            colour.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            colour.color = gradient;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            var puff = new Material(smokeMaterial);
            puff.SetTexture("_BaseMap", Core.GeneratedTextures.SoftBlob());
            renderer.sharedMaterial = puff;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            smoke.Play();
        }

        /// <summary>
        /// The cell a page should draw its corn out of: the hiding place's floor first (a note under a
        /// sofa is reached from the sofa, not from two metres above it), then the nearest room to the
        /// point under the page.
        /// </summary>
        public int CellToReach(ItemPickup page)
        {
            // The first answer for a page is kept in cellOfPage. A page that moves afterwards
            // still reaches from its first cell.
            if (cellOfPage.TryGetValue(page, out int known)) return known;

            var place = HidingPlace.Of(page.gameObject);
            int cell;
            if (place != null)
            {
                var c = place.transform.position;
                cell = grid.NearestCell(new Vector3(c.x, place.floorY, c.z), place.roomName);
            }
            else
            {
                ItemSpawnPoint best = null;
                float bestDist = float.MaxValue;
                // With no spawn points, the room name stays null.
                foreach (var spawn in spawnPoints)
                {
                    float d = (spawn.transform.position - page.transform.position).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; best = spawn; }
                }
                // The lookup point is 0.7 m below the page.
                var p = page.transform.position - Vector3.up * 0.7f;   // the note floats above its spot
                cell = grid.NearestCell(p, best != null ? best.roomName : null);
            }
            cellOfPage[page] = cell;
            return cell;
        }

        void OnItemCollected(int itemsFound)
        {
            if (itemsFound < tuning.itemsBeforeItGrows) return;
            // Collecting an item below itemsBeforeItGrows owes nothing. From the 8th item on,
            // seedsOnLastPage seeds are owed instead of one.
            seedsOwed += itemsFound >= GameInfo.TotalItems ? tuning.seedsOnLastPage : 1;
        }

        void OnSprouted(int cell)
        {
            // Someone near the corn hears it coming — and the caption says “corn”, here, where the
            // event and the cell are both known.
            var source = PlayAt(rustles[UnityEngine.Random.Range(0, rustles.Length)], cell, 0.9f, 0.1f);
            Subtitles.Caption("corn", source);
        }

        void OnGrown(int cell)
        {
            PlayAt(creaks[UnityEngine.Random.Range(0, creaks.Length)], cell, 0.8f, 0.05f);

            // A grown cell forces open every locked door it touches, the exit excepted.
            foreach (var link in grid.links)
            {
                // The exit door is never forced open.
                if (link.door == null || !link.door.locked || link.door.isExit)
                    continue;
                if (link.a == cell || link.b == cell)
                    link.door.ForceOpen(grid.cells[cell].centre);
            }
        }

        /// <summary>A positional cue from the cell the growth is at, floored so one pass does not stutter.</summary>
        AudioSource PlayAt(AudioClip clip, int cell, float volume, float minGap)
        {
            if (clip == null) return null;
            // lastSoundTime is shared by every cue. A sizzle with a 0.05 s gap is dropped if a
            // rustle started less than 0.05 s before it.
            if (Time.time - lastSoundTime < minGap) return null;
            lastSoundTime = Time.time;

            // Sounds start half a metre above the cell centre.
            var go = new GameObject("Growth Sound") { transform = { position = grid.cells[cell].centre + Vector3.up * 0.5f } };
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.pitch = UnityEngine.Random.Range(0.85f, 1.15f);
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.5f;
            source.maxDistance = 14f;
            source.Play();
            // The object lasts as long as the clip at its pitch, plus 0.2 s. A 2 s clip at pitch
            // 0.85 is kept about 2.55 s.
            Destroy(go, clip.length / source.pitch + 0.2f);
            return source;
        }
        
        float lastSoundTime;
    }
}
