// The scene table and the prefab table: for each scene and network prefab, the objects and
// components that src expects there and that nothing in src creates. No level and no art.
using System;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Husk.Audio;
using Husk.Cards;
using Husk.Core;
using Husk.Figure;
using Husk.Growth;
using Husk.Items;
using Husk.Lighter;
using Husk.Net;
using Husk.Player;
using Husk.Scares;
using Husk.UI;
using Husk.World;

namespace Start
{
    public static class Tables
    {
        public const string FirstScene = "MainMenu";

        /// <summary>Hands both tables to the stand-in. Tests call it too.</summary>
        public static void Install()
        {
            StandIn.Scenes.Table["MainMenu"] = MainMenu;
            StandIn.Scenes.Table["Lobby"] = Lobby;
            StandIn.Scenes.Table["Mansion"] = Mansion;
            StandIn.Prefabs.Table["Net/NetPlayer"] = NetPlayerPrefab;
            StandIn.Prefabs.Table["Net/CoopLobby"] = () => NetPrefab<CoopLobby>("CoopLobby");
            StandIn.Prefabs.Table["Net/CoopRun"] = () => NetPrefab<CoopRun>("CoopRun");
            // The spawner's blank pickups: one per ItemId, and the two cans.
            foreach (ItemId id in Enum.GetValues(typeof(ItemId)))
                StandIn.Prefabs.Table["Items/" + id] = () => { var item = Pickup<ItemPickup>(id.ToString()); item.id = id; return item.gameObject; };
            StandIn.Prefabs.Table["Items/Fuel Can"] = () => Pickup<FuelPickup>("Fuel Can").gameObject;
            StandIn.Prefabs.Table["Items/Spray Can"] = () => Pickup<SprayPickup>("Spray Can").gameObject;
        }

        static void MainMenu()
        {
            new GameObject("Main Menu").AddComponent<MainMenuScreen>();
        }

        static void Lobby()
        {
            new GameObject("Lobby").AddComponent<LobbyScreen>();
        }

        static void Mansion()
        {
            var items = Asset<ItemsTuning>();
            var sounds = Asset<SoundLibrary>();

            var game = new GameObject("Game Manager");
            var manager = game.AddComponent<GameManager>();
            Set(manager, "input", game.AddComponent<InputReader>());
            Set(manager, "tuning", items);
            Set(manager, "catalog", Asset<ItemCatalog>());
            Set(manager, "diary", Asset<DiaryBook>());
            game.AddComponent<HudOverlay>();
            game.AddComponent<EscapePanel>();
            game.AddComponent<GameScreens>();

            // The house: the culler finds it by name; the front door is the way out.
            var house = new GameObject("Mansion");
            var front = new GameObject("Front Door").AddComponent<Door>();
            front.transform.SetParent(house.transform, false);
            // Turned so its leaf runs along the wall at z -3, the hinge half a metre to the left.
            front.transform.localPosition = new Vector3(-0.5f, 0f, -3f);
            front.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            front.isExit = true;
            front.locked = true;
            // The leaf: a metre wide and two high, for the interactor to find.
            var leaf = front.gameObject.AddComponent<BoxCollider>();
            leaf.center = new Vector3(0f, 1f, 0.5f);
            leaf.size = new Vector3(0.05f, 2f, 1f);
            // The ground-floor rooms around the player's start, which the figure and the scares read.
            Room(house.transform, "Entry Hall", new Vector3(0f, 0f, 0f), new Vector2(6f, 6f));
            Room(house.transform, "Parlor", new Vector3(-7f, 0f, 3f), new Vector2(7f, 6f));
            Room(house.transform, "Kitchen", new Vector3(7f, 0f, 5f), new Vector2(6f, 5f));
            Room(house.transform, "Study", new Vector3(0f, 0f, 7f), new Vector2(6f, 6f));
            Room(house.transform, "Library", new Vector3(-7f, 0f, 10f), new Vector2(7f, 6f));
            Room(house.transform, "Dining Room", new Vector3(7f, 0f, 11f), new Vector2(6f, 6f));
            Room(house.transform, "Pantry", new Vector3(12f, 0f, 5f), new Vector2(3f, 4f));
            Room(house.transform, "Sitting Room", new Vector3(-14f, 0f, 3f), new Vector2(6f, 6f));
            // One floor under everything at y 0, so the player has ground to stand on.
            var ground = new GameObject("Ground");
            ground.transform.position = Vector3.down * 0.5f;
            ground.AddComponent<BoxCollider>().size = new Vector3(1000f, 1f, 1000f);

            var spawner = new GameObject("Item Spawner").AddComponent<ItemSpawner>();
            Set(spawner, "tuning", items);
            Set(spawner, "itemPrefabs", Array.ConvertAll((ItemId[])Enum.GetValues(typeof(ItemId)), id => StandIn.Prefabs.Template("Items/" + id)));
            Set(spawner, "fuelCanPrefab", StandIn.Prefabs.Template("Items/Fuel Can"));
            Set(spawner, "sprayCanPrefab", StandIn.Prefabs.Template("Items/Spray Can"));

            var growth = new GameObject("Growth");
            // The grid is the level's; only the cell the growth begins in (the cellar) is here.
            growth.AddComponent<GrowthGrid>().cells.Add(new GrowthCell { centre = new Vector3(0f, -3f, 0f), halfX = 2f, halfZ = 2f, floor = -1 });
            Set(growth.AddComponent<GrowthDirector>(), "tuning", Asset<GrowthTuning>());
            growth.AddComponent<GrowthRenderer>();

            // The figure waits hidden, off the NavMesh, until it appears.
            var figure = new GameObject("Figure");
            figure.AddComponent<NavMeshAgent>();
            var figureBody = new GameObject("Body").transform;
            figureBody.SetParent(figure.transform, false);
            var director = figure.AddComponent<FigureDirector>();
            Set(director, "tuning", Asset<FigureTuning>());
            Set(director, "library", sounds);
            Set(director, "body", figureBody);

            var scares = new GameObject("Scares").AddComponent<ScareDirector>();
            Set(scares, "tuning", Asset<ScareTuning>());
            Set(scares, "library", sounds);

            Set(new GameObject("Ambience").AddComponent<AmbienceDirector>(), "library", sounds);
            Set(new GameObject("Door Sounds").AddComponent<DoorSounds>(), "library", sounds);
            Set(new GameObject("Night Outside").AddComponent<NightOutside>(), "tuning", Asset<NightTuning>());

            var radio = new GameObject("Radio");
            radio.transform.position = new Vector3(1.5f, 0.8f, 0f);
            radio.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.2f, 0.15f);
            radio.AddComponent<AudioSource>();
            radio.AddComponent<Radio>();

            CardTable(new Vector3(0f, 0.8f, 2f));
            Player("Player", sounds);
        }

        /// <summary>The blackjack table: the felt's centre, the shoe, the bulb and four chairs
        /// around it, seat 0 nearest the player's start.</summary>
        static void CardTable(Vector3 at)
        {
            var table = new GameObject("Card Table").AddComponent<CardTable>();
            table.transform.position = at;
            table.centre = Child(table.transform, "Centre", Vector3.zero);
            table.shoe = Child(table.transform, "Shoe", new Vector3(0f, 0.05f, 0.4f));
            table.bulb = Child(table.transform, "Bulb", new Vector3(0f, 1.2f, 0f)).gameObject.AddComponent<Light>();
            table.cardMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Cards" };
            table.chipMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Chips" };
            for (int i = 0; i < 4; i++)
            {
                var way = Quaternion.Euler(0f, 180f + 90f * i, 0f) * Vector3.forward;
                var chair = new GameObject("Chair " + i).AddComponent<CardChair>();
                chair.transform.SetParent(table.transform, false);
                chair.transform.localPosition = way * 0.8f + Vector3.down * 0.35f;
                chair.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.9f, 0.5f);
                chair.seat = i;
                chair.sitPoint = Child(chair.transform, "Sit Point", new Vector3(0f, -0.45f, 0f));
                table.chairs[i] = chair;
            }
        }

        /// <summary>The player as src/Player expects it: body, input, health, sanity and
        /// interactor on the root, the camera as the head, and the lighter in the head's hand.
        /// The offline player and the network player's prefab are both made here.</summary>
        static GameObject Player(string name, SoundLibrary sounds)
        {
            var tuning = Asset<PlayerTuning>();
            var player = new GameObject(name);
            player.AddComponent<CharacterController>();
            var input = player.AddComponent<InputReader>();

            var head = Child(player.transform, "Head", Vector3.up * (tuning.standHeight - tuning.eyeDrop));
            head.tag = "MainCamera";
            head.gameObject.AddComponent<Camera>();
            head.gameObject.AddComponent<AudioListener>();

            var controller = player.AddComponent<PlayerController>();
            Set(controller, "tuning", tuning);
            Set(controller, "head", head);
            player.AddComponent<PlayerHealth>();
            player.AddComponent<PlayerSanity>();
            Set(player.AddComponent<PlayerInteractor>(), "eyes", head);

            var lighterTuning = Asset<LighterTuning>();
            var hand = Child(head, "Lighter", new Vector3(0.18f, -0.2f, 0.4f));
            var flameLight = Child(hand, "Flame Light", HeldPose.Flame).gameObject.AddComponent<Light>();
            var flame = hand.gameObject.AddComponent<LighterFlame>();
            Set(flame, "tuning", lighterTuning);
            Set(flame, "flameLight", flameLight);
            var lighter = hand.gameObject.AddComponent<LighterController>();
            Set(lighter, "tuning", lighterTuning);
            Set(lighter, "flame", flame);
            Set(lighter, "input", input);
            Set(lighter, "player", controller);
            var jet = hand.gameObject.AddComponent<FlameJet>();
            Set(jet, "lighter", lighter);
            Set(jet, "fireMaterial", new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Fire" });
            hand.gameObject.AddComponent<HandClearance>();
            var lighterAudio = hand.gameObject.AddComponent<LighterAudio>();
            Set(lighterAudio, "lighter", lighter);
            Set(lighterAudio, "oneShots", hand.gameObject.AddComponent<AudioSource>());
            Set(lighterAudio, "flameLoop", hand.gameObject.AddComponent<AudioSource>());

            var steps = player.AddComponent<FootstepPlayer>();
            Set(steps, "source", player.AddComponent<AudioSource>());
            Set(steps, "library", sounds);
            Set(player.AddComponent<BreathingPlayer>(), "source", player.AddComponent<AudioSource>());
            return player;
        }

        /// <summary>The online player: the same player parts, with its NetworkObject, NetPlayer
        /// and the capsule others see until a body arrives.</summary>
        static GameObject NetPlayerPrefab()
        {
            var player = Player("NetPlayer", Asset<SoundLibrary>());
            player.AddComponent<NetworkObject>();
            var capsule = Child(player.transform, "Stand-in Body", Vector3.up).gameObject;
            capsule.AddComponent<MeshFilter>();
            capsule.AddComponent<MeshRenderer>();
            var net = player.AddComponent<NetPlayer>();
            var head = player.transform.Find("Head");
            Set(net, "head", head);
            Set(net, "lighter", head.GetComponentInChildren<LighterController>(true));
            Set(net, "flame", head.GetComponentInChildren<LighterFlame>(true));
            Set(net, "standIn", capsule.GetComponent<Renderer>());
            return player;
        }

        static GameObject NetPrefab<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            go.AddComponent<NetworkObject>();
            go.AddComponent<T>();
            return go;
        }

        static void Room(Transform house, string name, Vector3 at, Vector2 size)
        {
            var room = new GameObject(name).AddComponent<RoomMarker>();
            room.transform.SetParent(house, false);
            room.transform.localPosition = at;
            room.roomName = name;
            room.size = size;
            // Four spawn points on the floor by the room's west wall, a metre apart: the items take
            // one a room; the cans, the comforts and the new finds what is left.
            for (int i = 0; i < 4; i++)
            {
                var point = Child(room.transform, name + " Spawn Point " + i, new Vector3(0.5f - size.x / 2f, 0f, i - 1.5f)).gameObject.AddComponent<ItemSpawnPoint>();
                point.roomName = name;
            }
        }

        /// <summary>A blank pickup: the part, and a small box on the spot for the interactor to find.</summary>
        static T Pickup<T>(string name) where T : Component
        {
            var box = new GameObject(name).AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.1f, 0f);
            box.size = new Vector3(0.2f, 0.2f, 0.2f);
            return box.gameObject.AddComponent<T>();
        }

        static T Asset<T>() where T : ScriptableObject => ScriptableObject.CreateInstance<T>();

        static Transform Child(Transform parent, string name, Vector3 local)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return t;
        }

        /// <summary>Sets a serialized field, as the editor would have.</summary>
        static T Set<T>(T component, string field, object value) where T : Component
        {
            var f = typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingFieldException(typeof(T).Name, field);
            f.SetValue(component, value);
            return component;
        }
    }
}
