namespace Architect
{
    // Which islands take a construction bench: the server's BenchOnlySpawnIsland, sent as the
    // last field of Estado_v3 (ArchitectServer.Net) and kept by the client in Net.IslandRule
    // (-1 while the server has not said it).
    internal static class Islands
    {
        internal enum Rule
        {
            All = 0,    // any island
            Spawn = 1   // only the spawn island (the server's Fire area)
        }
    }
}
