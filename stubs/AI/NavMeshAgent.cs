// Stand-in for UnityEngine.AI.NavMeshAgent: walks straight to its destination at its speed, stepped
// once a frame from StandIn.Loop.AfterFrame (Unity moves agents after the scripts' Update).
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public partial class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> all = new List<NavMeshAgent>();
        static bool hooked;

        public NavMeshAgent()
        {
            if (!hooked)
            {
                hooked = true;
                StandIn.Loop.AfterFrame += StepAll;
                StandIn.Engine.OnReset += () => all.Clear();
            }
            all.Add(this);
        }

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool updateRotation { get; set; } = true;
        public Vector3 velocity { get; set; }

        Vector3 goal;
        bool stopped;

        /// <summary>Everywhere is walkable, so an active, enabled agent is always on it.</summary>
        public bool isOnNavMesh => this != null && isActiveAndEnabled;
        public bool hasPath { get; private set; }
        /// <summary>
        /// Always false in this stub, unlike Unity, where a path can still be pending for some
        /// frames after SetDestination.
        /// </summary>
        public bool pathPending => false;
        public bool isStopped
        {
            get => stopped;
            set { stopped = value; if (value) velocity = Vector3.zero; }
        }
        public Vector3 nextPosition => transform.position;
        public Vector3 destination { get => hasPath ? goal : transform.position; set => SetDestination(value); }
        public Vector3 pathEndPosition => hasPath ? goal : transform.position;
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, goal) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            goal = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }

        /// <summary>Puts the agent at the position and drops its path.</summary>
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasPath = false;
            velocity = Vector3.zero;
            return true;
        }

        static void StepAll()
        {
            float dt = Time.deltaTime;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var a = all[i];
                if (a == null) { all.RemoveAt(i); continue; }
                if (a.isOnNavMesh) a.Step(dt);
            }
        }

        void Step(float dt)
        {
            if (!hasPath || stopped || dt <= 0f) { velocity = Vector3.zero; return; }
            var here = transform.position;
            var to = goal - here;
            float left = to.magnitude;
            if (left <= Mathf.Max(stoppingDistance, 1e-4f)) { velocity = Vector3.zero; return; }
            var dir = to / left;
            // The agent moves at full speed from its first frame and ignores acceleration and
            // autoBraking, unlike Unity, which speeds up and slows down by acceleration.
            float step = Mathf.Min(speed * dt, left);
            velocity = dir * (step / dt);
            transform.position = here + dir * step;
            var flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
