/*
 * Autonomo holds only for a non-dedicated server that has a player and a world. MesmoModo compares
 * two mode flags.
 */
namespace Architect {
  internal static class RegraSessao {
    internal static bool Autonomo(bool temRede, bool servidor, bool dedicado, bool temJogador, bool temMundo) { return temRede && servidor && !dedicado && temJogador && temMundo; }
    internal static bool MesmoModo(bool autorizadoLocal, bool localAgora) { return autorizadoLocal == localAgora; }
  }
}
