/*
 * Declares types nested in WorldGeneratorEvolved: building-block categories running from NONE to
 * WALLSNCEIL, plus callback signatures for a completed dungeon, which receives its floor, and for
 * a generated one.
 */
using System;
using Fusion;
using UnityEngine;
using Random = UnityEngine.Random;

// ReSharper disable Unity.PerformanceCriticalCodeInvocation

public partial class WorldGeneratorEvolved : MonoBehaviour
{
    public enum BuildingBlockCategory
    {
        NONE,
        MOBS,
        ITEMS,
        DECO,
        PROPS,
        SPECIAL,
        WALLSNCEIL
    }

    public delegate void OnDungeonCompleted(DUNGEON_FLOOR floor);

    public delegate void OnDungeonGenerated();
}
