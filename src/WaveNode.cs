using System;

/// <summary>
/// One node of an arena wave graph (ArenaWaveGraph): what the wave does (kind) and its sets to pick
/// from, the weighted outputs to the next node, the options of a decision and the arena tile
/// layout for the wave.
/// </summary>
[Serializable]
public class WaveNode
{
    public string guid;
    public WaveNodeKind kind;
    public NextOutput[] nextOutputs = Array.Empty<NextOutput>();
    public EnemySet[] enemySets = Array.Empty<EnemySet>();
    public RelicSet[] relicSets = Array.Empty<RelicSet>();
    public CurseSet[] curseSets = Array.Empty<CurseSet>();
    public DecideOption[] decideOptions = Array.Empty<DecideOption>();
    /// <summary>
    /// For REGION_CHANGE: the DUNGEON_FLOOR name of the region.
    /// </summary>
    public string regionId;
    public ArenaWaves.ArenaWave.ArenaTileStateData tileStates;
}
