// Stand-in for Valheim's Game (the running game session) and PlayerProfile (the local character's profile).
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    PlayerProfile profile;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() { return profile; }
    public void HostSetProfile(PlayerProfile p) { profile = p; }
}

public partial class PlayerProfile
{
    readonly long playerID;
    /// <summary>
    /// Nothing here sets this, so HaveCustomSpawnPoint is always false, unlike Valheim, where
    /// sleeping in a bed sets it.
    /// </summary>
    Vector3? customSpawnPoint;

    public PlayerProfile(long playerID) { this.playerID = playerID; }

    public long GetPlayerID() { return playerID; }
    public bool HaveCustomSpawnPoint() { return customSpawnPoint.HasValue; }
    public Vector3 GetCustomSpawnPoint() { return customSpawnPoint ?? Vector3.zero; }
}
