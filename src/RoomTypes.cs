/*
 * Gives room type names as string constants, each value the lowercase form of its constant name
 * with underscores kept.
 */
using UnityEngine;

public class RoomTypes
{
	public const string START = "start";
	public const string BOSS = "boss";
	public const string ENEMY = "enemy";
	public const string CORRIDOR = "corridor";
	public const string SHOP = "shop";
	public const string ITEM = "item";
	public const string SECRET = "secret";
	public const string WALL_SPACE = "wall_space";
	public const string SEALED = "sealed";
	public const string CHALLENGE_CHEST = "challenge_chest";
	public const string SACRIFICE = "sacrifice";
	public const string TRANSITION = "transition";
	public const string DEADEND = "deadend";
	public const string LORE = "lore";
	public const string GHOST = "ghost";
	public const string LOCKED_LOOT = "locked_loot";
	/// <summary>
	/// The afterboss keys are separate strings from START and TRANSITION, and a check for one never
	/// matches the other.
	/// </summary>
	public const string AFTERBOSS_START = "afterboss_start";
	public const string AFTERBOSS_TRANSITION = "afterboss_transition";
	public const string POI = "poi";
}
