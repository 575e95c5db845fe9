namespace Architect
{
    internal enum Phase { TurnedOff, Opening, Aiming, Pinned, Constructing }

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
