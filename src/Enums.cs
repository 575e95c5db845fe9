namespace Architect
{
    /// <summary>
    /// Idle is the "no phase" name the callers use: the same value 0 as TurnedOff, the default of
    /// every Phase field, and the one the build is set back to when it ends.
    /// </summary>
    internal enum Phase { TurnedOff, Idle = TurnedOff, Opening, Aiming, Pinned, Constructing }

    /// <summary>
    /// One counter per BuildAction value, alongside Total and Yours.
    /// </summary>
    internal struct ActionsCountdown
    {
        public int Total, Yours, Copy, Refresh, Dismantle;
    }

    internal enum BuildAction { Copy, Refresh, Dismantle }

    internal struct PieceInfo
    {
        public bool Your, Bench, Pile, Vehicle;
    }
}
