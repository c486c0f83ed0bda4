// Stand-in for Unity.Netcode.NetworkSceneManager: the server loads a scene for everyone through
// UnityEngine.SceneManagement.SceneManager (spawned objects not destroyed with their scene are kept); once
// loaded it spawns the scene's NetworkObjects and raises OnLoadComplete for each client (the server as id 0)
// and OnLoadEventCompleted once, on the step after the load.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public enum SceneEventProgressStatus
    {
        None, Started, SceneNotLoaded, SceneEventInProgress, InvalidSceneName, SceneFailedVerification,
        InternalNetcodeError, SceneManagementNotEnabled, ServerOnlyAction
    }

    public partial class NetworkSceneManager
    {
        public delegate void OnLoadCompleteDelegateHandler(ulong clientId, string sceneName, LoadSceneMode loadSceneMode);
        public delegate void OnEventCompletedDelegateHandler(string sceneName, LoadSceneMode loadSceneMode, List<ulong> clientsCompleted, List<ulong> clientsTimedOut);
        public delegate void OnSynchronizeCompleteDelegateHandler(ulong clientId);
        public delegate bool VerifySceneBeforeLoadingDelegateHandler(int sceneIndex, string sceneName, LoadSceneMode loadSceneMode);

        public event OnLoadCompleteDelegateHandler OnLoadComplete;
        public event OnEventCompletedDelegateHandler OnLoadEventCompleted;
        public event OnSynchronizeCompleteDelegateHandler OnSynchronizeComplete;
        public VerifySceneBeforeLoadingDelegateHandler VerifySceneBeforeLoading;

        readonly NetworkManager manager;
        AsyncOperation loading;
        string loadingName;
        LoadSceneMode loadingMode;
        readonly List<GameObject> kept = new List<GameObject>();

        internal NetworkSceneManager(NetworkManager manager) { this.manager = manager; }

        public SceneEventProgressStatus LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            if (!manager.IsServer) { Debug.LogError("Only the server can start a scene event!"); return SceneEventProgressStatus.ServerOnlyAction; }
            if (!manager.NetworkConfig.EnableSceneManagement) return SceneEventProgressStatus.SceneManagementNotEnabled;
            if (loading != null) return SceneEventProgressStatus.SceneEventInProgress;
            if (VerifySceneBeforeLoading != null && !VerifySceneBeforeLoading(StandIn.Scenes.IndexOf(sceneName), sceneName, loadSceneMode))
                return SceneEventProgressStatus.SceneFailedVerification;
            // An unknown name is logged by the SceneManager, as the engine does.
            loading = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName, loadSceneMode);
            if (loading == null) return SceneEventProgressStatus.InvalidSceneName;
            loadingName = sceneName;
            loadingMode = loadSceneMode;
            // Spawned objects that do not go with their scene wait out a single load in DontDestroyOnLoad.
            kept.Clear();
            if (loadSceneMode == LoadSceneMode.Single)
                foreach (var o in manager.spawned.Values)
                {
                    var go = o.gameObject;
                    if (o.DestroyWithScene || go.transform.parent != null || go.scene.name == "DontDestroyOnLoad") continue;
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    kept.Add(go);
                }
            return SceneEventProgressStatus.Started;
        }

        internal void Synchronized(ulong clientId) => OnSynchronizeComplete?.Invoke(clientId);

        internal void Step()
        {
            if (loading == null || !loading.isDone) return;
            string name = loadingName;
            LoadSceneMode mode = loadingMode;
            loading = null;
            foreach (var go in kept) if (go != null) UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, UnityEngine.SceneManagement.SceneManager.GetActiveScene());
            kept.Clear();
            manager.SpawnSceneObjects(name);
            // Every client of this process (and each test client) has the scene as soon as the server does.
            var done = new List<ulong> { NetworkManager.ServerClientId };
            foreach (ulong id in manager.ConnectedClientsIds) if (id != NetworkManager.ServerClientId) done.Add(id);
            foreach (ulong id in done)
            {
                try { OnLoadComplete?.Invoke(id, name, mode); } catch (Exception e) { Debug.LogException(e); }
            }
            try { OnLoadEventCompleted?.Invoke(name, mode, done, new List<ulong>()); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
