namespace Architect
{
    /// <summary>
    /// How pieces that cannot go along with a build are named in the log.
    /// </summary>
    internal static class BuildSalvage
    {
        /// <summary>
        /// The piece's prefab name, so pieces of one kind are counted together, e.g. "wood_wall x3".
        /// </summary>
        internal static string Key(Piece p)
        {
            return Utils.GetPrefabName(p.gameObject);
        }
    }
}
