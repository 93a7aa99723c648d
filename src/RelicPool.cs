/*
 * Names the relic pool keys as string constants. GOLDEN_CHEST and ARENA_CURSE have camelCase
 * values, while the others are single lowercase words.
 */
using UnityEngine;

public class RelicPool 
{
    public const string BOSS = "boss";
    public const string CHEST = "chest"; 
    public const string GOLDEN_CHEST = "goldenChest";
    public const string PODEST = "podest";
    public const string SHOP = "shop";
    public const string SPECIAL = "special";
    public const string SECRET = "secret";
    public const string SACRIFICE = "sacrifice";
    public const string ARENA_CURSE = "arenaCurse";
}
