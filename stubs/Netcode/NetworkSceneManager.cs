// Stand-in for Unity.Netcode.NetworkSceneManager: the server loads a scene for everyone through
// UnityEngine.SceneManagement.SceneManager; once loaded it spawns the scene's NetworkObjects and, on the
// next step, raises OnLoadComplete for each client (the server as id 0) and OnLoadEventCompleted once.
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

        internal NetworkSceneManager(NetworkManager manager) { this.manager = manager; }

        public SceneEventProgressStatus LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            if (!manager.IsServer) { Debug.LogError("Only the server can start a scene event!"); return SceneEventProgressStatus.ServerOnlyAction; }
            if (!manager.NetworkConfig.EnableSceneManagement) return SceneEventProgressStatus.SceneManagementNotEnabled;
            if (loading != null) return SceneEventProgressStatus.SceneEventInProgress;
            if (string.IsNullOrEmpty(sceneName) || !StandIn.Scenes.Table.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it is not in the scene table.");
                return SceneEventProgressStatus.InvalidSceneName;
            }
            if (VerifySceneBeforeLoading != null && !VerifySceneBeforeLoading(-1, sceneName, loadSceneMode))
                return SceneEventProgressStatus.SceneFailedVerification;
            loading = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName, loadSceneMode);
            if (loading == null) return SceneEventProgressStatus.InternalNetcodeError;
            loadingName = sceneName;
            loadingMode = loadSceneMode;
            return SceneEventProgressStatus.Started;
        }

        internal void Synchronized(ulong clientId) => OnSynchronizeComplete?.Invoke(clientId);

        internal void Step()
        {
            if (loading == null || !loading.isDone) return;
            string name = loadingName;
            LoadSceneMode mode = loadingMode;
            loading = null;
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
