using Husk.Core;
using Husk.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Husk.Creatures
{
    /// <summary>
    /// Puts V's dog into the Mansion, and gets him to where she is.
    ///
    /// It looks once every half-second for the player playing V, and makes the dog
    /// for her, or makes a new one when V's player has changed.
    /// </summary>
    public class VDogKeeper : MonoBehaviour
    {
        /// <summary>
        /// Guards against subscribing to sceneLoaded twice. It is reset at SubsystemRegistration,
        /// so a play session started without a domain reload hooks again.
        /// </summary>
        static bool hooked;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => hooked = false;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            // Every later scene load is checked here. The scene already open when this runs gets
            // no sceneLoaded call, so it is checked directly below.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            MaybeMake(SceneManager.GetActiveScene());
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => MaybeMake(scene);

        static void MaybeMake(Scene scene)
        {
            // Only in the Mansion, and only on clients: a dedicated server never makes one.
            if (scene.name != "Mansion" || CoopLaunch.IsDedicatedServer) return;
            GameObject keeper = new GameObject("V's Dog Keeper");
            // A new GameObject goes into the active scene. Moving it ties the keeper, and through
            // OnDestroy the dog, to the Mansion's lifetime.
            SceneManager.MoveGameObjectToScene(keeper, scene);
            keeper.AddComponent<VDogKeeper>();
        }

        /// <summary>V's index in the character roster. -1 while the roster (and so V)
        /// is not there.</summary>
        public static int VIndex()
        {
            CharacterRoster roster = CharacterRoster.Load();
            if (roster == null) return -1;
            for (int i = 0; i < roster.Count; i++)
                if (roster.Get(i).id == "v") return i;
            return -1;
        }

        public VDog Dog { get; private set; }
        float nextLook;

        void Update()
        {
            // Unscaled time keeps the half-second look going while the time scale is zero.
            if (Time.unscaledTime < nextLook) return;
            nextLook = Time.unscaledTime + 0.5f;
            // Offline, only the search is skipped; a dog already made is left as it is.
            if (!GameManager.Online) return;

            Transform v = null;
            int vIndex = VIndex();
            foreach (NetPlayer p in FindObjectsByType<NetPlayer>(FindObjectsSortMode.None))
                if (p.IsSpawned && p.Character.Value == vIndex) { v = p.transform; break; }

            // V left and came back: a fresh dog for her new player.
            if (Dog != null && v != null && Dog.Follow != v)
            {
                Destroy(Dog.gameObject);
                Dog = null;
            }
            // Reached only with no dog, either none yet or the old one just destroyed above.
            if (Dog == null && v != null) Dog = VDog.Make(v, gameObject.scene);
        }

        void OnDestroy()
        {
            // The dog goes with the keeper, so unloading the scene leaves no dog behind.
            if (Dog != null) Destroy(Dog.gameObject);
        }
    }
}
