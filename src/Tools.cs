using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Tools
{
    public static class Extensions
    {
        /// <summary>
        /// Casts a ray from this screen point through the camera into the physics scene.
        /// </summary>
        public static bool RaycastFromScreen(this Vector3 screenPos, Camera camera, out RaycastHit hit,
            float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers)
        {
            return Physics.Raycast(camera.ScreenPointToRay(screenPos), out hit, maxDistance, layerMask);
        }

        public static Vector3 Horizontal(this Vector3 v)
        {
            return new Vector3(v.x, 0, v.z);
        }

        public static Transform RandomChild(this Transform transform)
        {
            return transform.GetChild(Random.Range(0, transform.childCount));
        }

        /// <summary>
        /// Unit vector from this transform to the target.
        /// </summary>
        public static Vector3 DirectionTo(this Transform transform, Vector3 target)
        {
            return (target - transform.position).normalized;
        }

        public static Vector3 DirectionTo(this Transform transform, Transform target)
        {
            return transform.DirectionTo(target.position);
        }

        /// <summary>
        /// This position less the origin.
        /// </summary>
        public static Vector3 PositionRelativeTo(this Transform transform, Vector3 origin)
        {
            return transform.position - origin;
        }

        public static Vector3 PositionRelativeTo(this Transform transform, Transform origin)
        {
            return transform.PositionRelativeTo(origin.position);
        }

        /// <summary>
        /// Turns the body and its velocity together.
        /// </summary>
        public static void Turn(this Rigidbody rb, Quaternion rotation)
        {
            rb.transform.rotation *= rotation;
            rb.velocity = rotation * rb.velocity;
        }
    }

    /// <summary>
    /// Sets Gizmos.color until disposed, then puts the old color back.
    /// </summary>
    public class GizmoSetup : IDisposable
    {
        private readonly Color _previous;

        public GizmoSetup(Color color)
        {
            _previous = Gizmos.color;
            Gizmos.color = color;
        }

        public void Dispose()
        {
            Gizmos.color = _previous;
        }
    }
}
