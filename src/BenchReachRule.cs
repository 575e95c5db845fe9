/*
 * Tests reach in the XZ plane against an open circle. A circle is convex, so Rectangle passing for
 * all four corners means the whole axis-aligned box is within reach.
 */
namespace Architect
{
    internal static class BenchReachRule
    {
        internal static bool Contains(float x, float z, float px, float pz, float radius)
        {
            float dx = px - x, dz = pz - z;
            // A radius of zero or less rejects every point. Comparing squares avoids a square
            // root.
            return radius > 0f && dx * dx + dz * dz < radius * radius;
        }
        internal static bool Rectangle(float x, float z, float minX, float minZ, float maxX, float maxZ, float radius)
        {
            return Contains(x, z, minX, minZ, radius) && Contains(x, z, minX, maxZ, radius)
                && Contains(x, z, maxX, minZ, radius) && Contains(x, z, maxX, maxZ, radius);
        }
    }
}
