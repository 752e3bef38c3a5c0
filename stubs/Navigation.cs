// Stand-in for the Unity engine's navigation (UnityEngine.AI) and the NavMeshPlus package. A plain
// 2D mesh: a bake collects the enabled colliders, leaves out those whose modifier ignores the
// build, and walkable space is the bounding box of what it took less the not-walkable (area 1)
// boxes grown by the agent radius. Paths run corner to corner between the grown boxes; an
// unreachable target gives a partial path to the nearest reachable point. Not Unity or
// NavMeshPlus: a plain replacement with the members the scripts call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace UnityEngine
{
    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public struct NavMeshBuildSettings
    {
        public float voxelSize;
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public class NavMeshData : Object
    {
        private const float Epsilon = 0.0001f;
        private Vector2 _min, _max;
        private readonly List<(Vector2 min, Vector2 max)> _blocked = new();
        private readonly List<Vector2> _nodes = new();
        private bool[,] _visible;

        internal void Bake(IEnumerable<(Bounds bounds, bool walkable)> sources, float agentRadius)
        {
            var list = sources.ToList();
            _blocked.Clear();
            _nodes.Clear();
            _min = list.Count == 0 ? Vector2.zero : new Vector2(list.Min(s => s.bounds.min.x), list.Min(s => s.bounds.min.y));
            _max = list.Count == 0 ? Vector2.zero : new Vector2(list.Max(s => s.bounds.max.x), list.Max(s => s.bounds.max.y));
            foreach (var source in list.Where(s => !s.walkable))
                _blocked.Add(((Vector2)source.bounds.min - Vector2.one * agentRadius, (Vector2)source.bounds.max + Vector2.one * agentRadius));
            foreach (var (min, max) in _blocked)
                foreach (Vector2 corner in new[] { min, max, new Vector2(min.x, max.y), new Vector2(max.x, min.y) })
                    if (IsWalkable(corner)) _nodes.Add(corner);
            _visible = new bool[_nodes.Count, _nodes.Count];
            for (int i = 0; i < _nodes.Count; i++)
                for (int j = i + 1; j < _nodes.Count; j++)
                    _visible[i, j] = _visible[j, i] = Visible(_nodes[i], _nodes[j]);
        }

        private bool IsWalkable(Vector2 p) =>
            p.x >= _min.x - Epsilon && p.x <= _max.x + Epsilon && p.y >= _min.y - Epsilon && p.y <= _max.y + Epsilon
            && !_blocked.Any(b => p.x > b.min.x + Epsilon && p.x < b.max.x - Epsilon && p.y > b.min.y + Epsilon && p.y < b.max.y - Epsilon);

        /// <summary>The nearest walkable point within the distance, if any.</summary>
        internal Vector2? Nearest(Vector2 p, float maxDistance)
        {
            if (IsWalkable(p)) return p;
            // The nearest point lies on an edge, level with p or at an edge's end.
            var xs = _blocked.SelectMany(b => new[] { b.min.x, b.max.x }).Append(p.x).Append(_min.x).Append(_max.x).Select(x => Mathf.Clamp(x, _min.x, _max.x)).ToList();
            var ys = _blocked.SelectMany(b => new[] { b.min.y, b.max.y }).Append(p.y).Append(_min.y).Append(_max.y).Select(y => Mathf.Clamp(y, _min.y, _max.y)).ToList();
            Vector2? best = null;
            float bestDistance = maxDistance;
            foreach (float x in xs)
                foreach (float y in ys)
                {
                    var candidate = new Vector2(x, y);
                    float distance = Vector2.Distance(p, candidate);
                    if (distance <= bestDistance && IsWalkable(candidate))
                    {
                        best = candidate;
                        bestDistance = distance;
                    }
                }
            return best;
        }

        /// <summary>True when the segment crosses no not-walkable box.</summary>
        private bool Visible(Vector2 a, Vector2 b)
        {
            Vector2 d = b - a;
            foreach (var (min, max) in _blocked)
            {
                float enter = 0f, exit = 1f;
                bool clipped = Clip(-d.x, a.x - (min.x + Epsilon), ref enter, ref exit) && Clip(d.x, max.x - Epsilon - a.x, ref enter, ref exit)
                    && Clip(-d.y, a.y - (min.y + Epsilon), ref enter, ref exit) && Clip(d.y, max.y - Epsilon - a.y, ref enter, ref exit);
                if (clipped && exit - enter > Epsilon) return false;
            }
            return true;
        }

        private static bool Clip(float p, float q, ref float enter, ref float exit)
        {
            if (Math.Abs(p) < 1e-9f) return q > 0f;
            float t = q / p;
            if (p < 0f) enter = Math.Max(enter, t);
            else exit = Math.Min(exit, t);
            return enter < exit;
        }

        internal NavMeshPathStatus FindPath(Vector2 from, Vector2 to, List<Vector3> corners)
        {
            Vector2? start = Nearest(from, float.PositiveInfinity), goal = Nearest(to, float.PositiveInfinity);
            if (start == null || goal == null) return NavMeshPathStatus.PathInvalid;
            // Dijkstra over the corners, from the start.
            int count = _nodes.Count;
            var distance = Enumerable.Repeat(float.PositiveInfinity, count).ToArray();
            var previous = Enumerable.Repeat(-1, count).ToArray();
            var done = new bool[count];
            for (int i = 0; i < count; i++)
                if (Visible(start.Value, _nodes[i])) distance[i] = Vector2.Distance(start.Value, _nodes[i]);
            for (int round = 0; round < count; round++)
            {
                int next = -1;
                for (int i = 0; i < count; i++)
                    if (!done[i] && !float.IsInfinity(distance[i]) && (next < 0 || distance[i] < distance[next])) next = i;
                if (next < 0) break;
                done[next] = true;
                for (int i = 0; i < count; i++)
                    if (_visible[next, i] && distance[next] + Vector2.Distance(_nodes[next], _nodes[i]) < distance[i])
                    {
                        distance[i] = distance[next] + Vector2.Distance(_nodes[next], _nodes[i]);
                        previous[i] = next;
                    }
            }

            // The end is the goal when it can be seen from the start or a reached corner, else
            // the reachable point nearest to it, taken from the corners and the goal's
            // projections on the box edges.
            var status = NavMeshPathStatus.PathComplete;
            Vector2 end = goal.Value;
            int via = Via(start.Value, end, distance, out bool direct);
            if (!direct && via < 0)
            {
                status = NavMeshPathStatus.PathPartial;
                float best = float.PositiveInfinity;
                foreach (Vector2 candidate in Projections(goal.Value).Concat(_nodes).Append(start.Value))
                {
                    float gap = Vector2.Distance(candidate, goal.Value);
                    if (gap >= best || !IsWalkable(candidate)) continue;
                    int candidateVia = Via(start.Value, candidate, distance, out bool candidateDirect);
                    if (!candidateDirect && candidateVia < 0) continue;
                    best = gap;
                    end = candidate;
                    via = candidateVia;
                    direct = candidateDirect;
                }
            }
            corners.Clear();
            corners.Add(end);
            for (int node = direct ? -1 : via; node >= 0; node = previous[node]) corners.Add(_nodes[node]);
            corners.Add(start.Value);
            corners.Reverse();
            return status;
        }

        // The reached corner that gives the shortest way to the point, or -1; direct when the
        // start sees it and that is no longer.
        private int Via(Vector2 start, Vector2 point, float[] distance, out bool direct)
        {
            int via = -1;
            float best = Visible(start, point) ? Vector2.Distance(start, point) : float.PositiveInfinity;
            direct = !float.IsInfinity(best);
            for (int i = 0; i < _nodes.Count; i++)
            {
                float length = distance[i] + Vector2.Distance(_nodes[i], point);
                if (length < best - Epsilon && Visible(_nodes[i], point))
                {
                    best = length;
                    via = i;
                    direct = false;
                }
            }
            return via;
        }

        private IEnumerable<Vector2> Projections(Vector2 p)
        {
            foreach (var (min, max) in _blocked.Append((_min, _max)))
            {
                Vector2 clamped = new(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y));
                yield return new Vector2(min.x, clamped.y);
                yield return new Vector2(max.x, clamped.y);
                yield return new Vector2(clamped.x, min.y);
                yield return new Vector2(clamped.x, max.y);
            }
        }
    }

    public static class NavMesh
    {
        internal static NavMeshData Current;
        /// <summary>Counts the bakes, so a path knows when it went stale.</summary>
        internal static int Version;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = default;
            Vector2? nearest = Current ? Current.Nearest(sourcePosition, maxDistance) : null;
            if (nearest == null) return false;
            hit = new NavMeshHit { position = nearest.Value };
            return true;
        }
    }

    /// <summary>
    /// Plans and follows a path; it never moves its transform itself (the scripts turn
    /// updatePosition off and move the body). nextPosition is kept on the mesh.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        [NonSerialized] private Vector3? _position;
        [NonSerialized] private readonly List<Vector3> _corners = new();
        [NonSerialized] private int _next, _pathVersion;

        public float speed { get; set; } = 3.5f;
        public float radius { get; set; } = 0.5f;
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = -1;
        public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        /// <summary>Kept for the scripts; a stale path is planned again by its caller.</summary>
        public bool autoRepath { get; set; } = true;
        public float baseOffset { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public bool hasPath => _corners.Count > 0;
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus { get; private set; } = NavMeshPathStatus.PathInvalid;
        public bool isPathStale => hasPath && _pathVersion != NavMesh.Version;
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.Current && NavMesh.Current.Nearest(Position, radius * 2f) != null;

        private Vector3 Position => _position ?? transform.position;

        public Vector3 nextPosition
        {
            get => NavMesh.Current && NavMesh.Current.Nearest(Position, float.PositiveInfinity) is Vector2 onMesh ? new Vector3(onMesh.x, onMesh.y, Position.z) : Position;
            set => _position = value;
        }

        public Vector3 steeringTarget => hasPath ? _corners[NextCorner(nextPosition)] : nextPosition;

        /// <summary>Toward the next corner at speed; zero when stopped or within the stopping distance of the end.</summary>
        public Vector3 velocity
        {
            get
            {
                if (!hasPath || isStopped || !isActiveAndEnabled) return Vector3.zero;
                Vector2 position = nextPosition;
                int next = NextCorner(position);
                float remaining = Vector2.Distance(position, _corners[next]);
                for (int i = next; i + 1 < _corners.Count; i++) remaining += Vector2.Distance(_corners[i], _corners[i + 1]);
                if (remaining <= Mathf.Max(stoppingDistance, 0.001f)) return Vector3.zero;
                return ((Vector2)_corners[next] - position).normalized * speed;
            }
            // The agent's own velocity is derived from its path, so a set value is not kept.
            set { }
        }

        // Corners that the agent has come within reach of are passed.
        private int NextCorner(Vector2 position)
        {
            while (_next < _corners.Count - 1 && Vector2.Distance(position, _corners[_next]) < 0.05f) _next++;
            return _next;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            if (!isOnNavMesh) return false;
            var corners = new List<Vector3>();
            path.status = NavMesh.Current.FindPath(nextPosition, targetPosition, corners);
            path.corners = corners.ToArray();
            return path.status != NavMeshPathStatus.PathInvalid;
        }

        public bool SetPath(NavMeshPath path)
        {
            if (path.status == NavMeshPathStatus.PathInvalid || path.corners.Length == 0 || !isOnNavMesh) return false;
            _corners.Clear();
            _corners.AddRange(path.corners);
            _next = Math.Min(1, _corners.Count - 1);
            _pathVersion = NavMesh.Version;
            pathStatus = path.status;
            return true;
        }

        public void ResetPath()
        {
            _corners.Clear();
            pathStatus = NavMeshPathStatus.PathInvalid;
        }
    }
}

namespace NavMeshPlus.Components
{
    public class NavMeshModifier : MonoBehaviour
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool ignoreFromBuild { get; set; }
    }

    public class NavMeshSurface : MonoBehaviour
    {
        private const float AgentRadius = 0.5f;

        public NavMeshCollectGeometry useGeometry { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public NavMeshData navMeshData { get; set; }

        /// <summary>The default agent: radius 0.5, voxels a third of it.</summary>
        public NavMeshBuildSettings GetBuildSettings() => new() { voxelSize = AgentRadius / 3f };

        public void BuildNavMesh()
        {
            navMeshData = new NavMeshData { name = name };
            navMeshData.Bake(CollectSources(), AgentRadius);
            NavMesh.Version++;
            NavMesh.Current = navMeshData;
        }

        /// <summary>Sources are collected now; the new mesh is in place on the next frame.</summary>
        public AsyncOperation UpdateNavMesh(NavMeshData data)
        {
            var sources = CollectSources();
            var operation = new AsyncOperation();
            Engine.NextFrame.Add(() =>
            {
                data.Bake(sources, AgentRadius);
                NavMesh.Version++;
                operation.isDone = true;
            });
            return operation;
        }

        private static List<(Bounds, bool)> CollectSources()
        {
            var sources = new List<(Bounds, bool)>();
            foreach (Collider2D collider in FindObjectsByType<Collider2D>())
            {
                if (!collider.enabled) continue;
                var modifier = collider.GetComponentInParent<NavMeshModifier>();
                if (modifier != null && modifier.ignoreFromBuild) continue;
                sources.Add((collider.bounds, modifier == null || !modifier.overrideArea || modifier.area != 1));
            }
            return sources;
        }

        private void OnEnable()
        {
            if (navMeshData != null) NavMesh.Current = navMeshData;
        }

        private void OnDisable()
        {
            if (NavMesh.Current == navMeshData) NavMesh.Current = null;
        }
    }
}

namespace NavMeshPlus.Extensions
{
    /// <summary>Marks a surface as built from 2D sources; the stand-in's bake always is.</summary>
    public class CollectSources2d : MonoBehaviour { }
}
