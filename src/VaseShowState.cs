/*
 * Grades a rotation against the nearer of two target orientations, axis by axis. An axis scores 2
 * within tolerance, 1 when it is under 10 degrees off, and 0 otherwise. AllAligned needs 2 on
 * every axis.
 */
using System;
using UnityEngine;

namespace Soltaza.Accessibility.Ui
{
    internal sealed class VaseShowState
    {
        internal readonly Vector3 Rotation; internal readonly int[] Axes;
        internal bool AllAligned { get { return Axes[0] == 2 && Axes[1] == 2 && Axes[2] == 2; } }
        internal VaseShowState(Vector3 rotation, Vector3 first, Vector3 second, Vector3 tolerance)
        {
            Rotation = new Vector3(Normalize(rotation.x), Normalize(rotation.y), Normalize(rotation.z));
            // Nearness is the sum of the wrapped per-axis differences, and a tie picks first.
            Vector3 target = Distance(Rotation, first) <= Distance(Rotation, second) ? first : second;
            Axes = new[] { Status(Rotation.x, target.x, tolerance.x), Status(Rotation.y, target.y, tolerance.y), Status(Rotation.z, target.z, tolerance.z) };
        }
        /// <summary>
        /// Maps an angle into [-180, 180]: 370 becomes 10 and -190 becomes 170.
        /// </summary>
        internal static float Normalize(float angle) { angle %= 360f; if (angle > 180f) angle -= 360f; if (angle < -180f) angle += 360f; return angle; }
        /// <summary>
        /// The difference wraps, so 350 against 5 gives 15, not 345.
        /// </summary>
        private static float Difference(float a, float b) { return Math.Abs(Normalize(a - b)); }
        private static float Distance(Vector3 a, Vector3 b) { return Difference(a.x, b.x) + Difference(a.y, b.y) + Difference(a.z, b.z); }
        private static int Status(float current, float target, float tolerance) { float d = Difference(current, target); return d <= tolerance ? 2 : d < 10f ? 1 : 0; }
    }
}
