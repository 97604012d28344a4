// Stand-in of Unity's physics queries: a collider is its transform's box (a unit cube scaled,
// never rotated) and a ray hits the box face it enters. Not Unity.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public enum QueryTriggerInteraction { Ignore }

    public class Collider : Component { public bool enabled = true; }

    public struct RaycastHit {
        public Collider collider;
        public Vector3 point, normal;
    }

    public static class Physics {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
            Cast(origin, direction, maxDistance, layerMask).ToArray();

        /// <summary>Fills results with up to its length of hits and returns how many it holds.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query) {
            int n = 0;
            foreach (var hit in Cast(origin, direction, maxDistance, layerMask)) { if (n == results.Length) break; results[n++] = hit; }
            return n;
        }

        static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) {
            foreach (var c in Object.FindObjectsOfType<Collider>()) {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Vector3 center = c.transform.position, half = c.transform.lossyScale * .5f, lo = center - half, hi = center + half;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = -1;
                for (int i = 0; i < 3; i++) {
                    float o = Get(origin, i), d = Get(direction, i), a = Get(lo, i), b = Get(hi, i);
                    if (d == 0) { if (o < a || o > b) { exit = -1; break; } continue; }
                    float t0 = (a - o) / d, t1 = (b - o) / d;
                    if (t0 > t1) { float t = t0; t0 = t1; t1 = t; }
                    if (t0 > enter) { enter = t0; axis = i; }
                    if (t1 < exit) exit = t1;
                }
                // A ray that starts inside a box does not hit it, as in Unity.
                if (axis < 0 || enter < 0 || enter > exit || enter > maxDistance) continue;
                float side = Get(direction, axis) > 0 ? -1 : 1;
                var normal = axis == 0 ? new Vector3(side, 0, 0) : axis == 1 ? new Vector3(0, side, 0) : new Vector3(0, 0, side);
                yield return new RaycastHit { collider = c, point = origin + direction * enter, normal = normal };
            }
        }
        static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
    }
}
