/*
 * Builds the 2D nav mesh at runtime and rebuilds it on request. Start marks every non-trigger
 * collider on the obstacle layers with a modifier set to area 1, then requests a build. Update
 * handles at most one request at a time: the first build runs synchronously, and later ones run as
 * asynchronous updates that must finish before the next request is served.
 */
using NavMeshPlus.Components;
using NavMeshPlus.Extensions;
using UnityEngine;

namespace DefaultNamespace.Global
{
    [RequireComponent(typeof(NavMeshSurface), typeof(CollectSources2d))]
    public class RuntimeNavMesh2D : MonoBehaviour
    {
        [Tooltip("Solid wall/fence Collider2D layers. Exclude the floor and characters.")]
        [SerializeField] private LayerMask obstacleLayers;
        [Tooltip("Maximum bake voxel size. Fine cells preserve narrow openings after a fence breaks. Smaller values cost more bake time and memory.")]
        [SerializeField, Min(0.001f)] private float maximumVoxelSize = 0.005f;
        private NavMeshSurface _surface;
        private bool _rebuildRequested;
        private AsyncOperation _operation;

        public NavMeshSurface Surface => _surface != null ? _surface : _surface = GetComponent<NavMeshSurface>();
        /// <summary>
        /// True both while a request waits and while an asynchronous update runs.
        /// </summary>
        public bool IsUpdating => _rebuildRequested || (_operation != null && !_operation.isDone);
        public LayerMask ObstacleLayers => obstacleLayers;

        private void Start()
        {
            Surface.useGeometry = UnityEngine.AI.NavMeshCollectGeometry.PhysicsColliders;
            foreach (var collider in FindObjectsByType<Collider2D>())
            {
                if (collider.isTrigger || (obstacleLayers.value & (1 << collider.gameObject.layer)) == 0) continue;
                var modifier = collider.GetComponent<NavMeshModifier>();
                if (modifier == null) modifier = collider.gameObject.AddComponent<NavMeshModifier>();
                modifier.overrideArea = true;
                modifier.area = 1;
            }
            RequestRebuild();
        }

        public void RequestRebuild() => _rebuildRequested = true;

        private void Update()
        {
            // Requests wait until after frame 1.
            if (Time.frameCount <= 1) return;
            if (_operation != null && !_operation.isDone) return;
            // Dropping the finished operation lets IsUpdating turn false once no request is
            // queued.
            _operation = null;
            if (!_rebuildRequested) return;
            // Cleared before building, so a request made during an asynchronous update queues
            // another rebuild.
            _rebuildRequested = false;
            // Pushes pending transform changes into 2D physics so the collected colliders are at
            // their current positions.
            Physics2D.SyncTransforms();

            var settings = Surface.GetBuildSettings();
            Surface.overrideVoxelSize = true;
            // Uses the smaller of the surface's own voxel size and the configured maximum (floored
            // at 0.001): with 0.166 and 0.005 the bake uses 0.005.
            Surface.voxelSize = Mathf.Min(settings.voxelSize, Mathf.Max(0.001f, maximumVoxelSize));

            if (Surface.navMeshData == null)
                Surface.BuildNavMesh();
            else
                _operation = Surface.UpdateNavMesh(Surface.navMeshData);
        }
    }
}
