/*
 * Tests strict containment in a horizontal circle of radius raio. A rectangle counts only when all
 * four corners are inside, and a radius of zero or less contains nothing.
 */
namespace Architect {
  internal static class RegraAlcanceMesa {
    internal static bool Contem(float x, float z, float px, float pz, float raio) { float dx = px - x, dz = pz - z; return raio > 0 && dx * dx + dz * dz < raio * raio; }
    internal static bool Retangulo(float x, float z, float minX, float minZ, float maxX, float maxZ, float raio) { return Contem(x, z, minX, minZ, raio) && Contem(x, z, minX, maxZ, raio) && Contem(x, z, maxX, minZ, raio) && Contem(x, z, maxX, maxZ, raio); }
  }
}
