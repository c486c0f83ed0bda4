// Stand-in for UnityEngine.Animator and AnimatorStateInfo: keeps its parameters and each layer's current
// state (set by Play), whose normalized time advances with game time at the Animator's speed (a state lasts 1 s).
// It moves no bones: there is no avatar, so isHuman is false and GetBoneTransform gives null.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public partial struct AnimatorStateInfo
    {
        internal int m_Hash;
        internal float m_Time;
        public int shortNameHash => m_Hash;
        public int fullPathHash => m_Hash;
        public float normalizedTime => m_Time;
        public float length => Animator.StateLength;

        /// <summary>True for the state's name, also written as "Layer.State".</summary>
        public bool IsName(string name)
        {
            if (name == null) return false;
            int dot = name.LastIndexOf('.');
            return Animator.StringToHash(name) == m_Hash || (dot >= 0 && Animator.StringToHash(name.Substring(dot + 1)) == m_Hash);
        }
    }

    public partial class Animator : Behaviour
    {
        internal const float StateLength = 1f;

        // What it plays, kept beside the component so that a copy (Instantiate) starts afresh from its
        // controller's defaults, as in Unity, rather than sharing the original's tables.
        sealed class Playing
        {
            internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
            internal readonly Dictionary<int, int> ints = new Dictionary<int, int>();
            internal readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
            internal readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
            // Per layer: the current state's hash and its normalized time as of lastTime.
            internal readonly Dictionary<int, int> states = new Dictionary<int, int>();
            internal readonly Dictionary<int, float> stateTimes = new Dictionary<int, float>();
            internal float lastTime = Time.time;

            internal Playing(RuntimeAnimatorController c)
            {
                if (c == null) return;
                foreach (var p in c.m_Parameters)
                {
                    if (p.type == AnimatorControllerParameterType.Float) floats[p.nameHash] = p.defaultFloat;
                    else if (p.type == AnimatorControllerParameterType.Int) ints[p.nameHash] = p.defaultInt;
                    else bools[p.nameHash] = p.defaultBool;
                }
                for (int l = 0; l < c.m_States.Count; l++)
                    if (c.m_States[l].Count > 0) { states[l] = c.m_States[l][0]; stateTimes[l] = 0f; }
            }
        }

        static readonly ConditionalWeakTable<Animator, Playing> playing = new ConditionalWeakTable<Animator, Playing>();
        Playing P => playing.GetValue(this, a => new Playing(a.m_Controller));
        Dictionary<int, float> floats => P.floats;
        Dictionary<int, int> ints => P.ints;
        Dictionary<int, bool> bools => P.bools;
        Dictionary<int, float> layerWeights => P.layerWeights;
        Dictionary<int, int> states => P.states;
        Dictionary<int, float> stateTimes => P.stateTimes;

        float m_Speed = 1f;
        RuntimeAnimatorController m_Controller;

        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isHuman => false;
        public bool isInitialized => this != null && isActiveAndEnabled && m_Controller != null;

        public float speed
        {
            get => m_Speed;
            set { Advance(); m_Speed = value; }
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                m_Controller = value;
                playing.AddOrUpdate(this, new Playing(value));
            }
        }

        /// <summary>The controller's parameters (none without a controller).</summary>
        public AnimatorControllerParameter[] parameters
            => m_Controller != null ? m_Controller.m_Parameters.ToArray() : new AnimatorControllerParameter[0];

        /// <summary>Unity's hash of a name: the CRC-32 of its UTF-8 bytes.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        // ---- parameters ----

        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);

        /// <summary>Moves the value toward the target, reaching it in about dampTime.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float now = GetFloat(id);
            floats[id] = dampTime <= 0f ? value : now + (value - now) * Mathf.Min(1f, deltaTime / dampTime);
        }

        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(int id, int value) => ints[id] = value;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public int GetInteger(int id) => ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;
        /// <summary>A trigger stays set until reset: there are no transitions to use it up.</summary>
        public void SetTrigger(int id) => bools[id] = true;
        public void ResetTrigger(int id) => bools[id] = false;

        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;

        /// <summary>Accepted and dropped: no bones are posed.</summary>
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { }
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        // ---- states ----

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => Play(StringToHash(stateName), layer, normalizedTime);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Advance();
            int l = layer < 0 ? 0 : layer;
            bool same = states.TryGetValue(l, out var was) && was == stateNameHash;
            states[l] = stateNameHash;
            if (!float.IsNegativeInfinity(normalizedTime)) stateTimes[l] = normalizedTime;
            else if (!same) stateTimes[l] = 0f;
        }

        public bool HasState(int layerIndex, int stateID)
            => m_Controller != null && layerIndex >= 0 && layerIndex < m_Controller.m_States.Count
               && m_Controller.m_States[layerIndex].Contains(stateID);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Advance();
            return new AnimatorStateInfo
            {
                m_Hash = states.TryGetValue(layerIndex, out var h) ? h : 0,
                m_Time = stateTimes.TryGetValue(layerIndex, out var t) ? t : 0f
            };
        }

        /// <summary>There are no transitions, so no next state.</summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;

        /// <summary>Brings every layer's state time up to now; an Animator that is off stands still.</summary>
        void Advance()
        {
            var p = P;
            float now = Time.time;
            if (now > p.lastTime && this != null && isActiveAndEnabled && p.states.Count > 0)
            {
                float step = (now - p.lastTime) * m_Speed / StateLength;
                foreach (var l in new List<int>(p.states.Keys))
                    p.stateTimes[l] = (p.stateTimes.TryGetValue(l, out var t) ? t : 0f) + step;
            }
            p.lastTime = now;
        }
    }
}
