// Stand-in for UnityEngine.RuntimeAnimatorController and AnimatorControllerParameter(Type): a controller
// is a list of parameters and state names (no clips, no transitions); StandIn.AnimatorControllers makes one.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public partial class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();
        // State short-name hashes by layer; the first of layer 0 is where the Animator starts.
        internal readonly List<List<int>> m_States = new List<List<int>>();
    }
}

namespace StandIn
{
    /// <summary>Builds controllers for scenes, prefabs and tests (the engine has no asset to load them from).</summary>
    public static class AnimatorControllers
    {
        /// <summary>A controller with the given parameters and the states of its first layer.</summary>
        public static UnityEngine.RuntimeAnimatorController Make(string name,
            IEnumerable<UnityEngine.AnimatorControllerParameter> parameters, params string[] states)
        {
            var c = new UnityEngine.RuntimeAnimatorController { name = name };
            if (parameters != null) c.m_Parameters.AddRange(parameters);
            var layer = new List<int>();
            foreach (var s in states) layer.Add(UnityEngine.Animator.StringToHash(s));
            c.m_States.Add(layer);
            return c;
        }
    }
}
