/*
 * Autonomous requires a networked non-dedicated server with a player and a world; SameMode is true
 * when both flags agree.
 */
namespace Architect {
  static class SessionRule {
    internal static bool Autonomous(bool hasNet, bool server, bool dedicated, bool hasPlayer, bool hasWorld) {
      return hasNet && server && !dedicated && hasPlayer && hasWorld;
    }
    internal static bool SameMode(bool localAuthorized, bool localNow) { return localAuthorized == localNow; }
  }
}
