// Stand-in for the Unity engine's physics: sphere colliders, a ray cast and a sphere cast, in doubles.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        /// <summary>
        /// Every collider here is a sphere of this radius, whereas Unity's base Collider has no
        /// radius.
        /// </summary>
        public float radius = 0.5f;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider.transform;
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Cast(origin, direction, 0, maxDistance, layerMask, false);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask) =>
            Cast(origin, direction, radius, maxDistance, layerMask, true);

        // Each active collider in the mask that the ray, widened by radius, meets within maxDistance; a ray starting inside a collider misses it.
        static RaycastHit[] Cast(Vector3 origin, Vector3 direction, double radius, double maxDistance, int layerMask, bool sweep)
        {
            var hits = new List<RaycastHit>();
            double length = Math.Sqrt((double)direction.x * direction.x + (double)direction.y * direction.y + (double)direction.z * direction.z), dx = direction.x / length, dy = direction.y / length, dz = direction.z / length;
            foreach (var c in GameObject.scene.Where(g => g.activeInHierarchy && (layerMask & 1 << g.layer) != 0).SelectMany(g => g.components.OfType<Collider>()))
            {
                var center = c.transform.position;
                double r = c.radius + radius;
                double ox = (double)origin.x - center.x, oy = (double)origin.y - center.y, oz = (double)origin.z - center.z;
                double b = ox * dx + oy * dy + oz * dz, e = ox * ox + oy * oy + oz * oz - r * r;
                double disc = b * b - e;
                double t = -b - Math.Sqrt(disc);
                if (disc < 0 || (e < 0 && !sweep) || -b + Math.Sqrt(disc) < 0 || t > maxDistance)
                {
                    continue;
                }
                // A sweep that starts inside a collider gets distance 0 and a point and normal
                // computed from the sphere here, whereas Unity returns a zero point and a normal
                // opposite the sweep direction.
                t = Math.Max(t, 0);
                double nx = (ox + t * dx) / r, ny = (oy + t * dy) / r, nz = (oz + t * dz) / r;
                hits.Add(new RaycastHit
                {
                    point = new Vector3((float)(center.x + nx * c.radius), (float)(center.y + ny * c.radius), (float)(center.z + nz * c.radius)),
                    normal = new Vector3((float)nx, (float)ny, (float)nz),
                    distance = (float)t,
                    collider = c
                });
            }
            return hits.ToArray();
        }
    }
}
