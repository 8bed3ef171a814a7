/*
 * Defines the casino phase and two Mirror messages: a version handshake, and the host's snapshot
 * of phase, coin win, unlock day and readiness.
 */
using Mirror;

namespace Level2Casino
{
    internal enum CasinoPhase
    {
        Original = 0,
        Pending = 1,
        Active = 2,
        Completed = 3
    }

    internal struct L2Hello : NetworkMessage
    {
        public string Version;
        public string ChaosVersion;
    }

    internal struct L2Snapshot : NetworkMessage
    {
        public string Session;
        public string Status;
        public long Sequence;
        public bool Ready;
        public bool CoinWon;
        /// <summary>
        /// Carries a CasinoPhase value as a byte.
        /// </summary>
        public byte Phase;
        public int UnlockDay;
        public int LayoutRevision;
    }
}
