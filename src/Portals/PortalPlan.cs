/*
 * Bundles the values for placing and showing one portal: both end positions, the facing direction,
 * opening size and roll, floor heights, layer, and the painting appearance.
 */
using UnityEngine;

namespace Pridedex.Portals
{
    // Placement data for one portal: both ends, facing, size and roll, and how it is presented.
    internal struct PortalPlan
    {
        public Vector3 A;
        public Vector3 Dir;
        public float Width, Height, Roll;
        public bool Pocket;

        public Vector3 B;
        public float FloorA;
        public float FloorB;
        public int Layer;

        public bool Painting;
        public float TubeDepth;
        public Material Canvas;
        public float OpenSpeed;

        /// <summary>
        /// Horizontal axis across the opening, perpendicular to both world up and Dir.
        /// </summary>
        public Vector3 Right => Vector3.Cross(Vector3.up, Dir);

        // Opening axes with the roll applied around the facing direction.
        public Vector3 U => Quaternion.AngleAxis(-Roll, Dir) * Right;

        public Vector3 V => Quaternion.AngleAxis(-Roll, Dir) * Vector3.up;
    }
}
