/*
 * Holds Unity layer names as compile-time string constants, so code can refer to layers without
 * repeating literals. Each value must match a layer name set up in the project exactly, spaces and
 * case included, because a name lookup such as LayerMask.NameToLayer returns -1 for an unknown
 * name.
 */
using UnityEngine;
using System.Runtime.CompilerServices;

public class Layers
{
    /// <summary>
    /// The first five values are Unity's built-in layer names, and "Ignore Raycast" keeps its
    /// space.
    /// </summary>
    public const string DEFAULT = "Default";
    public const string TRANSPARENT_FX = "TransparentFX";
    public const string IGNORE_RAYCAST = "Ignore Raycast";
    public const string WATER = "Water";
    public const string UI = "UI";
    /// <summary>
    /// The names from here on are layers defined by the project.
    /// </summary>
    public const string PROXY_ITEM = "ProxyItem";
    public const string IGNORE_GROUND = "IgnoreGround";
    public const string GROUND = "Ground";
    public const string STATIC = "Static";
    public const string INVENTORY = "Inventory";
    public const string ITEM = "Item";
    public const string ENEMY = "Enemy";
    public const string NON_STATIC = "NonStatic";
    public const string ENEMY_WEAPON = "EnemyWeapon";
    public const string DECO = "Deco";
    public const string PLAYER_HANDS = "PlayerHands";
    public const string ENEMY_BULLET = "EnemyBullet";
    public const string ENEMY_NO_COLLIDE = "EnemyNoCollide";
    public const string ONLY_STATIC_AND_GROUND = "OnlyStaticAndGround";
    public const string DECO_COLL = "DecoColl";
    public const string COLLIDE_ONLY_WITH_PLAYER = "CollideOnlyWithPlayer";
    public const string PLAYER_COLLIDE = "PlayerCollide";
    public const string PLAYER_NO_COLLIDE = "PlayerNoCollide";
    public const string CLIMBABLE = "Climbable";
    public const string VOID_CLEARER = "VoidClearer";
}
