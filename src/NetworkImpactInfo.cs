using Fusion;
using UnityEngine;

/// <summary>
/// A hit effect that a weapon's state authority shares with the other peers (replayed through
/// ImpactHandler.CreateImpactFromNetworked). Weapons fill its fields in place through their NetworkImpactInfo
/// property, so it is a reference type.
/// </summary>
public class NetworkImpactInfo : INetworkStruct
{
    public Vector3 position;
    public ImpactHandler.IMPACT_TYPE impactType;
    public int amountParticles;
    public float volume;
    public byte physicsMaterialId;
}
