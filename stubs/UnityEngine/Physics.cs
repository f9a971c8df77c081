// Stand-in for Unity's physics queries: box colliders and a real ray test against the current
// client's world.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        Ignore
    }

    public struct RaycastHit
    {
        public Collider collider;
    }

    public class Collider : Behaviour
    {
        public bool isTrigger;
    }

    /// <summary>
    /// An axis-aligned box of the given size around its transform's position.
    /// </summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public static class Physics
    {
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Object item in Client.current.objects)
            {
                // Only BoxColliders are tested, as unrotated boxes; Unity tests every collider
                // type with its rotation.
                BoxCollider box = item as BoxCollider;
                if (count == results.Length)
                    break;
                if (box == null || !box.enabled || !box.gameObject.activeInHierarchy ||
                    (layerMask & 1 << box.gameObject.layer) == 0 ||
                    box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                    continue;
                if (Hits(origin, direction, box, maxDistance))
                    results[count++] = new RaycastHit { collider = box };
            }
            return count;
        }

        /// <summary>
        /// Slab test: the ray hits when its entry into each axis's slab comes before every exit,
        /// within maxDistance.
        /// </summary>
        private static bool Hits(Vector3 origin, Vector3 direction, BoxCollider box, float maxDistance)
        {
            Vector3 centre = box.transform.position;
            float[] start = { origin.x, origin.y, origin.z };
            float[] step = { direction.x, direction.y, direction.z };
            float[] low = { centre.x - box.size.x / 2f, centre.y - box.size.y / 2f, centre.z - box.size.z / 2f };
            float[] high = { centre.x + box.size.x / 2f, centre.y + box.size.y / 2f, centre.z + box.size.z / 2f };
            float near = 0f;
            // maxDistance counts lengths of direction; Unity normalises the direction, so the two
            // agree only for unit vectors.
            float far = maxDistance;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(step[axis]) < 1e-9f)
                {
                    if (start[axis] < low[axis] || start[axis] > high[axis])
                        return false;
                    continue;
                }
                float enter = (low[axis] - start[axis]) / step[axis];
                float exit = (high[axis] - start[axis]) / step[axis];
                near = Math.Max(near, Math.Min(enter, exit));
                far = Math.Min(far, Math.Max(enter, exit));
                if (near > far)
                    return false;
            }
            // A ray that starts inside the box counts as a hit, which Unity's raycasts do not
            // report.
            return true;
        }
    }
}
