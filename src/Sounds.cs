/*
 * Defines string keys as public constants on one class, with comment headings sorting them into
 * groups for creatures, bosses, weapon impacts, props, items, equipment, interface and arena
 * events. The class holds no mutable state and no methods, so no call order applies: callers read
 * members as Sounds.NAME. Every member is a const, so the compiler copies its literal into each
 * place it is used, and a changed value reaches other assemblies only once they are rebuilt. NONE
 * is the one member whose value is null rather than text, so code taking keys from here must allow
 * for null.
 */
using UnityEngine;

/// <summary>
/// Members are reached through the type name, because C# rejects reading a const through an
/// instance. The class is neither static nor sealed, so it can be constructed or inherited, but an
/// object of it carries nothing. A derived class sees these constants by inheritance, and a member
/// of the same name there would hide the one here.
/// </summary>
public class Sounds
{
    /// <summary>
    /// Null stands for no key at all. Being a const, it can serve as a case label in a switch on a
    /// string, where it matches a null value, and == against it is null-safe for strings. Calling
    /// an instance member such as Length on a variable holding this value throws
    /// NullReferenceException, so test for null before using a key as text.
    /// </summary>
    public const string NONE = null;

    //Jump
    public const string ENEMY_ID_SLIME_BULLET_JUMP = "enemy_id_slime_bullet_jump";
    /// <summary>
    /// The heading above names jumps, but this group also holds land, shoot, spit and step keys.
    /// Headings and member order are layout only and change no value. Keys for one creature are
    /// spread over several groups: the slime bullet keys here have siblings in the ice dungeon
    /// group further down. Searching by the value prefix finds a full set faster than reading
    /// headings.
    /// </summary>
    public const string ENEMY_ID_SLIME_BULLET_LAND = "enemy_id_slime_bullet_land";
    public const string ENEMY_ID_SLIME_BULLET_SHOOT = "enemy_id_slime_bullet_shoot";
    public const string ENEMY_SLIME_JUMP = "enemy_slime_jump";
    public const string ENEMY_SLIME_LAND = "enemy_slime_land";
    public const string BOSS_KING_SLIME_JUMP = "boss_king_slime_jump";
    public const string BOSS_KING_SLIME_LAND = "boss_king_slime_land";
    /// <summary>
    /// Step keys for bosses and enemies sit here beside the jump keys. The Steps heading further
    /// down holds only player keys. A new step key can go in either place without changing any
    /// value.
    /// </summary>
    public const string BOSS_OG_DERANGED_ADVENTURER_STEP = "boss_og_deranged_adventurer_step";
    public const string BOSS_OG_WIGHT_CHAMPION_STEP = "boss_og_wight_champion_step";
    public const string ENEMY_OG_SLIME_BIG_JUMP = "enemy_og_slime_big_jump";
    public const string ENEMY_OG_SLIME_BIG_LAND = "enemy_og_slime_big_land";
    public const string ENEMY_SLIME_SPIT = "enemy_slime_spit";
    public const string ENEMY_WIGHT_STEP = "enemy_wight_step";
    public const string ENEMY_OG_WIGHT_CRAWLING_STEP = "enemy_og_wight_crawling_step";
    /// <summary>
    /// This value and the two fog slime values below start with a word other than enemy or boss,
    /// unlike most creature keys in this group. Strings are compared exactly as written, so callers
    /// should use the constant rather than rebuild the text from the pattern of its neighbours.
    /// </summary>
    public const string ABBERRANT_FG_BOOK_SHOOT = "abberrant_fg_book_shoot";
    public const string FG_SLIME_PHASE_JUMP = "fg_slime_phase_jump";
    public const string FG_SLIME_PHASE_LAND = "fg_slime_phase_land";

    /// <summary>
    /// The second word of these values is a short tag shared by related keys, fg here and gm in the
    /// group after this one. The tag is part of the key text, so a sibling added without it would
    /// not share the prefix the others have.
    /// </summary>
    public const string ENEMY_FG_BOOK_SHOOT = "enemy_fg_book_shoot";
    public const string ENEMY_FG_BOOK_EXPLODING_SHOOT = "enemy_fg_book_exploding_shoot";
    /// <summary>
    /// This value and ENEMY_FG_ELEMENTAL_MAGIC_SHOOT_PROJECTILE further down are different strings.
    /// The longer one is this one plus _projectile. A StartsWith test with the shorter key
    /// therefore matches both, while an equality test matches only one.
    /// </summary>
    public const string ENEMY_FG_ELEMENTAL_MAGIC_SHOOT = "enemy_fg_elemental_magic_shoot";

    public const string ENEMY_FG_POSSESSED_ARMOR_STEP = "enemy_fg_possessed_armor_step";
    public const string ENEMY_FG_POSSESSED_ARMOR_ATTACK = "enemy_fg_possessed_armor_attack";
    public const string WEAPON_POSSESSED_ARMOR_BLADE_SWING = "weapon_possessed_armor_blade_swing";
    public const string BOSS_ELDER_SKELETON_STEP = "boss_elder_skeleton_step";

    public const string ENEMY_GM_ROCK_ELEMENTAL_SHOOT = "enemy_gm_rock_elemental_shoot";
    public const string ENEMY_GM_SKELETON_STEP = "enemy_gm_skeleton_step";
    public const string ENEMY_GM_SKELETON_MINER_STEP = "enemy_gm_skeleton_miner_step";
    public const string ENEMY_GM_SLIME_BONE_JUMP = "enemy_gm_slime_bone_jump";
    public const string ENEMY_GM_SLIME_STONE_JUMP = "enemy_gm_slime_stone_jump";
    public const string ENEMY_GM_SLIME_STONE_LAND = "enemy_gm_slime_stone_land";


    /// <summary>
    /// The exploding goo has its grow key here and its hit and explosion keys in the ice dungeon
    /// group, so all three share the enemy_id_goo_ prefix across two headings.
    /// </summary>
    public const string ENEMY_ID_GOO_EXPLODING_GROW = "enemy_id_goo_exploding_grow";
    public const string ENEMY_ID_WIGHT_STEP = "enemy_id_wight_step";
    public const string ENEMY_LD_CRYSTAL_ELEMENTAL_SHOOT = "enemy_ld_crystal_elemental_shoot";

    /// <summary>
    /// The chest mimic's jump key is kept with the jump keys, and its death and hit keys sit under
    /// the Enemy mimics heading. All three start with enemy_chest_mimic_.
    /// </summary>
    public const string ENEMY_CHEST_MIMIC_JUMP = "enemy_chest_mimic_jump";

    public const string DERANGED_ADVENTURER_SWING = "deranged_adventurer_swing";
    public const string ENEMY_PERISHED_STONE_BOOK_SHOOT = "enemy_perished_stone_book_shoot";
    //Steps
    public const string PLAYER_HEART_BEAT = "player_heart_beat";
    /// <summary>
    /// The Steps heading covers the heart beat and three surface steps: stone, wood and grass. The
    /// impact keys further down use many more surface words, so most of those surfaces have no step
    /// key unless one is added here.
    /// </summary>
    public const string PLAYER_STONE_STEP = "player_stone_step";
    public const string PLAYER_WOOD_STEP = "player_wood_step";
    public const string PLAYER_GRASS_STEP = "player_grass_step";

    //Misc
    public const string BOSS_ANNOUNCE_SOUND = "boss_announce_sound";
    /// <summary>
    /// This group mixes interface, door, barrier, foliage and spike-prop keys. The ui_ prefix is
    /// shared with UI_BUTTON_CLICK and UI_BUTTON_HOVER near the end of the class, and PROP_POT_TAP
    /// here joins the pot keys under the Prop heading by the prop_pot_ prefix.
    /// </summary>
    public const string UI_CANT_SWITCH = "ui_cant_switch";
    public const string WOOD_BARRIER_FALL = "wood_barrier_fall";
    public const string DOOR_DUNGEON_DEFAULT_OPEN = "door_dungeon_default_open";
    public const string DOOR_BOOS_OPEN = "door_boos_open";
    public const string BRUSH_FOILAGE = "brush_foilage";
    public const string PROP_SPIKES_UP = "prop_spikes_up";
    public const string PROP_SPIKES_DOWN = "prop_spikes_down";
    public const string PROP_POT_TAP = "prop_pot_tap";


    //Impact
    public const string IMPACT_SWORD_STONE = "impact_sword_stone";
    /// <summary>
    /// Impact keys come in sword and knife pairs for each listed surface, as in impact_sword_stone
    /// and impact_knife_stone. Flail impacts are listed under the Arena heading and cover only
    /// stone, wood, metal, projectile, monster, bone and plant. A surface found here but not there,
    /// such as mud or crystal, has no flail key.
    /// </summary>
    public const string IMPACT_KNIFE_STONE = "impact_knife_stone";
    public const string IMPACT_SWORD_WOOD = "impact_sword_wood";
    public const string IMPACT_KNIFE_WOOD = "impact_knife_wood";
    public const string IMPACT_SWORD_MUD = "impact_sword_mud";
    public const string IMPACT_KNIFE_MUD = "impact_knife_mud";
    public const string IMPACT_SWORD_METAL = "impact_sword_metal";
    public const string IMPACT_KNIFE_METAL = "impact_knife_metal";
    public const string IMPACT_SWORD_MONSTER = "impact_sword_monster";
    public const string IMPACT_KNIFE_MONSTER = "impact_knife_monster";
    public const string IMPACT_SWORD_BONE = "impact_sword_bone";
    public const string IMPACT_KNIFE_BONE = "impact_knife_bone";
    public const string IMPACT_SWORD_PLANT = "impact_sword_plant";
    public const string IMPACT_KNIFE_PLANT = "impact_knife_plant";
    /// <summary>
    /// The clash pair puts the word sword in both values, so a search for impact_sword_ alone
    /// misses impact_knife_sword_clash; match on the full constant instead.
    /// </summary>
    public const string IMPACT_SWORD_SWORD_CLASH = "impact_sword_sword_clash";
    public const string IMPACT_KNIFE_SWORD_CLASH = "impact_knife_sword_clash";
    public const string IMPACT_SWORD_POT = "impact_sword_pot";
    public const string IMPACT_KNIFE_POT = "impact_knife_pot";
    public const string IMPACT_SWORD_ARMOR = "impact_sword_armor";
    public const string IMPACT_KNIFE_ARMOR = "impact_knife_armor";
    public const string IMPACT_SWORD_GLASS_TAP = "impact_sword_glass_tap";
    public const string IMPACT_KNIFE_GLASS_TAP = "impact_knife_glass_tap";
    public const string IMPACT_SWORD_CUT_FOILAGE = "impact_sword_cut_foilage";
    public const string IMPACT_KNIFE_CUT_FOILAGE = "impact_knife_cut_foilage";
    public const string IMPACT_SWORD_CHAIN = "impact_sword_chain";
    public const string IMPACT_KNIFE_CHAIN = "impact_knife_chain";
    /// <summary>
    /// The bone_enemy pair is a separate key from the plain bone pair above. Both exist side by
    /// side, so which one plays for a given target is chosen by the caller and not by this class.
    /// </summary>
    public const string IMPACT_SWORD_BONE_ENEMY = "impact_sword_bone_enemy";
    public const string IMPACT_KNIFE_BONE_ENEMY = "impact_knife_bone_enemy";
    public const string IMPACT_SWORD_CRYSTAL = "impact_sword_crystal";
    public const string IMPACT_KNIFE_CRYSTAL = "impact_knife_crystal";
    public const string IMPACT_SWORD_FIRE = "impact_sword_fire";
    public const string IMPACT_KNIFE_FIRE = "impact_knife_fire";
    public const string IMPACT_SWORD_SEWER_SPLASH = "impact_sword_sewer_splash";
    public const string IMPACT_KNIFE_SEWER_SPLASH = "impact_knife_sewer_splash";
    public const string IMPACT_SWORD_WATER_SPLASH = "impact_sword_water_splash";
    public const string IMPACT_KNIFE_WATER_SPLAH = "impact_knife_water_splah";



    //Effect
    public const string BOSS_DERANGED_ADVENTURER_DEATH = "boss_deranged_adventurer_death";
    /// <summary>
    /// Most creatures in this group have death, hit and idle keys, but the set varies. ENEMY_OG_BAT
    /// has only death and idle, and the plant keys below pair death with spit. Code that picks a
    /// key by creature and event cannot assume all three exist; it has to use a constant that is
    /// declared.
    /// </summary>
    public const string BOSS_DERANGED_ADVENTURER_HIT = "boss_deranged_adventurer_hit";
    public const string BOSS_DERANGED_ADVENTURER_IDLE = "boss_deranged_adventurer_idle";
    public const string BOSS_DERANGED_ADVENTURER_JUMPATTACK = "boss_deranged_adventurer_jumpattack";
    public const string ENEMY_OG_BAT_DEATH = "enemy_og_bat_death";
    public const string ENEMY_OG_BAT_IDLE = "enemy_og_bat_idle";
    public const string ENEMY_OG_PLANT_4X_DEATH = "enemy_og_plant_4x_death";
    public const string ENEMY_OG_PLANT_4X_SPIT = "enemy_og_plant_4x_spit";
    public const string ENEMY_OG_PLANT_HOMING_DEATH = "enemy_og_plant_homing_death";
    public const string ENEMY_OG_PLANT_HOMING_SPIT = "enemy_og_plant_homing_spit";
    public const string ENEMY_BG_PLANT_ROTTEN_DEATH = "enemy_bg_plant_rotten_death";
    public const string ENEMY_BG_PLANT_ROTTEN_SPIT = "enemy_bg_plant_rotten_spit";
    public const string ENEMY_OG_SLIME_DEATH = "enemy_og_slime_death";
    public const string ENEMY_OG_SLIME_HIT = "enemy_og_slime_hit";
    public const string ENEMY_OG_SLIME_IDLE = "enemy_og_slime_idle";
    public const string ENEMY_OG_SLIME_ARMORED_DEATH = "enemy_og_slime_armored_death";
    public const string ENEMY_OG_SLIME_ARMORED_HIT = "enemy_og_slime_armored_hit";
    public const string ENEMY_OG_SLIME_ARMORED_IDLE = "enemy_og_slime_armored_idle";
    public const string ENEMY_OG_SLIME_BIG_DEATH = "enemy_og_slime_big_death";
    public const string ENEMY_OG_SLIME_BIG_HIT = "enemy_og_slime_big_hit";
    public const string ENEMY_OG_SLIME_BIG_IDLE = "enemy_og_slime_big_idle";
    public const string ENEMY_OG_SLIME_BULLET_DEATH = "enemy_og_slime_bullet_death";
    public const string ENEMY_OG_SLIME_BULLET_HIT = "enemy_og_slime_bullet_hit";
    public const string ENEMY_OG_SLIME_BULLET_IDLE = "enemy_og_slime_bullet_idle";
    public const string ENEMY_OG_WIGHT_DEATH = "enemy_og_wight_death";
    public const string ENEMY_OG_WIGHT_HIT = "enemy_og_wight_hit";
    public const string ENEMY_OG_WIGHT_IDLE = "enemy_og_wight_idle";
    public const string ENEMY_OG_WIGHT_ROCK_PICKUP = "enemy_og_wight_rock_pickup";
    public const string ENEMY_OG_WIGHT_ROCK_THROW = "enemy_og_wight_rock_throw";
    public const string ENEMY_OG_WIGHT_CHAMPION_DEATH = "enemy_og_wight_champion_death";
    public const string ENEMY_OG_WIGHT_CHAMPION_HIT = "enemy_og_wight_champion_hit";
    public const string ENEMY_OG_WIGHT_CHAMPION_IDLE = "enemy_og_wight_champion_idle";
    public const string ENEMY_OG_WIGHT_CHAMPION_STOMP = "enemy_og_wight_champion_stomp";
    public const string ENEMY_OG_WIGHT_CRAWLING_DEATH = "enemy_og_wight_crawling_death";
    public const string ENEMY_OG_WIGHT_CRAWLING_HIT = "enemy_og_wight_crawling_hit";
    public const string ENEMY_OG_WIGHT_CRAWLING_IDLE = "enemy_og_wight_crawling_idle";
    public const string ENEMY_OG_WIGHT_ADVANCED_DEATH = "enemy_og_wight_advanced_death";
    public const string ENEMY_OG_WIGHT_ADVANCED_HIT = "enemy_og_wight_advanced_hit";
    /// <summary>
    /// These two dash keys carry no enemy prefix or tag, unlike ENEMY_ID_WIGHT_DASH in the ice
    /// dungeon group. That makes three distinct dash strings for wights, and each must be matched
    /// on its own.
    /// </summary>
    public const string WIGHT_DASH = "wight_dash";
    public const string WIGHT_DASH_MONO = "wight_dash_mono";
    /// <summary>
    /// This value keeps capital letters. String equality in C# is ordinal and case-sensitive by
    /// default, so "collapsing_bridge" does not equal it. Lower-casing keys before comparing would
    /// stop this one from matching unless the other side were lowered too.
    /// </summary>
    public const string COLLAPSING_BRIDGE = "Collapsing_Bridge";
    public const string HEDGE_MED_DEATH = "hedge_med_death";
    public const string ENEMY_BG_POSSESSED_VINE_DEATH = "enemy_bg_possessed_vine_death";
    public const string ENEMY_BG_POSSESSED_VINE_SPIT = "enemy_bg_possessed_vine_spit";
    public const string ENEMY_BG_POSSESSED_VINE_HIT = "enemy_bg_possessed_vine_hit";
    public const string BOSS_KING_SLIME_DEATH = "boss_king_slime_death";
    public const string BOSS_KING_SLIME_HIT = "boss_king_slime_hit";
    public const string BOSS_KING_SLIME_IDLE = "boss_king_slime_idle";
    public const string POISON_SPITTER_SPIT = "poison_spitter_spit";
    public const string POISON_SPITTER_POP_UP = "poison_spitter_pop_up";
    //EnemyIceDungeon
    public const string ENEMY_ID_GOO_EXPLODING_HIT = "enemy_id_goo_exploding_hit";
    /// <summary>
    /// This group, which starts one line up, holds the enemy_id_ keys for death, hit, idle and
    /// attack events. The jump, land, shoot, grow and step keys with the same prefix stay in the
    /// first group at the top of the class.
    /// </summary>
    public const string ENEMY_ID_GOO_EXPLOSION = "enemy_id_goo_explosion";
    public const string ENEMY_ID_MAGGOT_DEATH = "enemy_id_maggot_death";
    public const string ENEMY_ID_MAGGOT_HIT = "enemy_id_maggot_hit";
    public const string ENEMY_ID_MAGGOT_IDLE = "enemy_id_maggot_idle";
    public const string ENEMY_ID_MAGGOT_DASH = "enemy_id_maggot_dash";
    public const string ENEMY_ID_MUSHROOM_ROTTEN_SPIT = "enemy_id_mushroom_rotten_spit";
    public const string ENEMY_ID_MUSHROOM_ROTTEN_DEATH = "enemy_id_mushroom_rotten_death";
    public const string ENEMY_ID_MUSHROOM_ROTTEN_HIT = "enemy_id_mushroom_rotten_hit";
    public const string ENEMY_ID_POSSESSED_AXE_DEATH = "enemy_id_possessed_axe_death";
    public const string ENEMY_ID_POSSESSED_AXE_HIT = "enemy_id_possessed_axe_hit";
    public const string ENEMY_ID_POSSESSED_AXE_ATTACK = "enemy_id_possessed_axe_attack";
    public const string ENEMY_ID_SLIME_BULLET_DEATH = "enemy_id_slime_bullet_death";
    public const string ENEMY_ID_SLIME_BULLET_HIT = "enemy_id_slime_bullet_hit";
    public const string ENEMY_ID_SLIME_BULLET_IDLE = "enemy_id_slime_bullet_idle";
    public const string ENEMY_ID_SLIME_BULLET_SPIT = "enemy_id_slime_bullet_spit";
    public const string ENEMY_ID_SLIME_DEATH = "enemy_id_slime_death";
    public const string ENEMY_ID_SLIME_HIT = "enemy_id_slime_hit";
    public const string ENEMY_ID_SLIME_IDLE = "enemy_id_slime_idle";
    public const string ENEMY_ID_WIGHT_DEATH = "enemy_id_wight_death";
    public const string ENEMY_ID_WIGHT_HIT = "enemy_id_wight_hit";
    public const string ENEMY_ID_WIGHT_IDLE = "enemy_id_wight_idle";
    public const string ENEMY_ID_WIGHT_DASH = "enemy_id_wight_dash";
    public const string ENEMY_ID_WIGHT_BLOATEXPLODE = "enemy_id_wight_bloatexplode";
    public const string ENEMY_ID_WIGHT_ROCK_PICKUP = "enemy_id_wight_rock_pickup";
    public const string ENEMY_ID_WIGHT_ROCK_THROW = "enemy_id_wight_rock_throw";

    //Boss
    public const string BOSS_DOOMSHROOM_DEATH = "boss_doomshroom_death";
    /// <summary>
    /// The Doomshroom boss, starting one line up, has six keys: death, hit, idle, jump, land and
    /// dash. All of them share the boss_doomshroom_ prefix and carry no short tag.
    /// </summary>
    public const string BOSS_DOOMSHROOM_HIT = "boss_doomshroom_hit";
    public const string BOSS_DOOMSHROOM_IDLE = "boss_doomshroom_idle";
    public const string BOSS_DOOMSHROOM_JUMP = "boss_doomshroom_jump";
    public const string BOSS_DOOMSHROOM_LAND = "boss_doomshroom_land";
    public const string BOSS_DOOMSHROOM_DASH = "boss_doomshroom_dash";

    //Enemy Normal
    public const string ENEMY_NS_SLIME_DEATH = "enemy_ns_slime_death";
    /// <summary>
    /// Under the Enemy Normal heading, each of six creatures gets death, hit and idle keys in that
    /// order: slime, tiny slime, fly, drowned wight, rotten slime and fly hive. All eighteen values
    /// start with enemy_ns_.
    /// </summary>
    public const string ENEMY_NS_SLIME_HIT = "enemy_ns_slime_hit";
    public const string ENEMY_NS_SLIME_IDLE = "enemy_ns_slime_idle";
    public const string ENEMY_NS_SLIME_TINY_DEATH = "enemy_ns_slime_tiny_death";
    public const string ENEMY_NS_SLIME_TINY_HIT = "enemy_ns_slime_tiny_hit";
    public const string ENEMY_NS_SLIME_TINY_IDLE = "enemy_ns_slime_tiny_idle";
    public const string ENEMY_NS_FLY_DEATH = "enemy_ns_fly_death";
    public const string ENEMY_NS_FLY_HIT = "enemy_ns_fly_hit";
    public const string ENEMY_NS_FLY_IDLE = "enemy_ns_fly_idle";
    public const string ENEMY_NS_WIGHT_DROWNED_DEATH = "enemy_ns_wight_drowned_death";
    public const string ENEMY_NS_WIGHT_DROWNED_HIT = "enemy_ns_wight_drowned_hit";
    public const string ENEMY_NS_WIGHT_DROWNED_IDLE = "enemy_ns_wight_drowned_idle";
    public const string ENEMY_NS_SLIME_ROTTEN_DEATH = "enemy_ns_slime_rotten_death";
    public const string ENEMY_NS_SLIME_ROTTEN_HIT = "enemy_ns_slime_rotten_hit";
    public const string ENEMY_NS_SLIME_ROTTEN_IDLE = "enemy_ns_slime_rotten_idle";
    public const string ENEMY_NS_FLY_HIVE_DEATH = "enemy_ns_fly_hive_death";
    public const string ENEMY_NS_FLY_HIVE_HIT = "enemy_ns_fly_hive_hit";
    public const string ENEMY_NS_FLY_HIVE_IDLE = "enemy_ns_fly_hive_idle";

    //Boss Queen fly
    public const string BOSS_QUEEN_FLY_DEATH = "boss_queen_fly_death";
    /// <summary>
    /// The queen fly set, starting one line up, adds a spit key to death, hit and idle. Like the
    /// other boss sets, it uses the BOSS_ prefix with no short tag.
    /// </summary>
    public const string BOSS_QUEEN_FLY_HIT = "boss_queen_fly_hit";
    public const string BOSS_QUEEN_FLY_IDLE = "boss_queen_fly_idle";
    public const string BOSS_QUEEN_FLY_SPIT = "boss_queen_fly_spit";

    //EnemyFog
    public const string ENEMY_FG_BOOK_DEATH = "enemy_fg_book_death";
    /// <summary>
    /// The fog group, starting one line up, covers books, exploding books, magic elementals, phase
    /// slimes, a targeting beam and wisps. The shoot keys for the books and the elemental sit near
    /// the top of the class, not here.
    /// </summary>
    public const string ENEMY_FG_BOOK_HIT = "enemy_fg_book_hit";
    public const string ENEMY_FG_BOOK_IDLE = "enemy_fg_book_idle";
    public const string ENEMY_FG_BOOK_EXPLODING_DEATH = "enemy_fg_book_exploding_death";
    public const string ENEMY_FG_BOOK_EXPLODING_HIT = "enemy_fg_book_exploding_hit";
    public const string ENEMY_FG_BOOK_EXPLODING_IDLE = "enemy_fg_book_exploding_idle";
    public const string ENEMY_FG_ELEMENTAL_MAGIC_DEATH = "enemy_fg_elemental_magic_death";
    public const string ENEMY_FG_ELEMENTAL_MAGIC_HIT = "enemy_fg_elemental_magic_hit";
    public const string ENEMY_FG_ELEMENTAL_MAGIC_CHARGE = "enemy_fg_elemental_magic_charge";
    public const string ENEMY_FG_ELEMENTAL_MAGIC_SHOOT_PROJECTILE = "enemy_fg_elemental_magic_shoot_projectile";
    public const string ENEMY_FG_SLIME_PHASE_DEATH = "enemy_fg_slime_phase_death";
    public const string ENEMY_FG_SLIME_PHASE_HIT = "enemy_fg_slime_phase_hit";
    public const string ENEMY_FG_SLIME_PHASE_IDLE = "enemy_fg_slime_phase_idle";
    public const string ENEMY_FG_SLIME_PHASE_DASH = "enemy_fg_slime_phase_dash";
    /// <summary>
    /// The targeting beam has hit and death but no idle key, and the wisp below has death and idle
    /// but no hit key.
    /// </summary>
    public const string ENEMY_FG_TARGETING_BEAM_HIT = "enemy_fg_targeting_beam_hit";
    public const string ENEMY_FG_TARGETING_BEAM_DEATH = "enemy_fg_targeting_beam_death";
    public const string ENEMY_FG_WISP_DEATH = "enemy_fg_wisp_death";
    public const string ENEMY_FG_WISP_IDLE = "enemy_fg_wisp_idle";

    /// <summary>
    /// The bestiary boss has five keys: shoot, death, hit, open and teleport. It has no heading of
    /// its own and sits at the end of the fog group.
    /// </summary>
    public const string BOSS_RABID_BESTIARY_SHOOT = "boss_rabid_bestiary_shoot";
    public const string BOSS_RABID_BESTIARY_DEATH = "boss_rabid_bestiary_death";
    public const string BOSS_RABID_BESTIARY_HIT = "boss_rabid_bestiary_hit";
    public const string BOSS_RABID_BESTIARY_OPEN = "boss_rabid_bestiary_open";
    public const string BOSS_RABID_BESTIARY_TELEPORT = "boss_rabid_bestiary_teleport";

    //EnemyLD
    public const string ENEMY_LD_CRYSTAL_ELEMENTAL_DEATH = "enemy_ld_crystal_elemental_death";
    /// <summary>
    /// The crystal elemental's shoot key is near the top of the class, and its death, hit and
    /// charge keys are here. The geode and spike keys share this heading but use the prop_ and
    /// prisom_ prefixes, not enemy_ld_.
    /// </summary>
    public const string ENEMY_LD_CRYSTAL_ELEMENTAL_HIT = "enemy_ld_crystal_elemental_hit";
    public const string ENEMY_LD_CRYSTAL_ELEMENTAL_CHARGE = "enemy_ld_crystal_elemental_charge";
    public const string PROP_GEODE_DEATH = "prop_geode_death";
    public const string PROP_GEODE_HIT = "prop_geode_hit";
    public const string ENEMY_LD_SLIME_CRYSTAL_DEATH = "enemy_ld_slime_crystal_death";
    public const string ENEMY_LD_SLIME_CRYSTAL_HIT = "enemy_ld_slime_crystal_hit";
    public const string ENEMY_LD_SLIME_CRYSTAL_IDLE = "enemy_ld_slime_crystal_idle";
    public const string ENEMY_LD_SLIME_CRYSTAL_TELEPORT = "enemy_ld_slime_crystal_teleport";
    public const string ENEMY_LD_PLANT_CRYSTAL_DEATH = "enemy_ld_plant_crystal_death";
    public const string ENEMY_LD_PLANT_CRYSTAL_HIT = "enemy_ld_plant_crystal_hit";
    public const string ENEMY_LD_PLANT_CRYSTAL_SPIT = "enemy_ld_plant_crystal_spit";
    public const string PRISOM_SPIKE_SPAWN = "prisom_spike_spawn";
    public const string PRISOM_SPIKE_RETRACT = "prisom_spike_retract";

    //Enemy greenyard
    public const string ENEMY_GM_ROCK_ELEMENTAL_DEATH = "enemy_gm_rock_elemental_death";
    /// <summary>
    /// Values under this heading use the gm tag, as do the gm shoot, step and jump keys near the
    /// top. The charge and charge_cast values differ only by the _cast suffix, so a StartsWith test
    /// on the charge key matches both.
    /// </summary>
    public const string ENEMY_GM_ROCK_ELEMENTAL_HIT = "enemy_gm_rock_elemental_hit";
    public const string ENEMY_GM_ROCK_ELEMENTAL_CHARGE = "enemy_gm_rock_elemental_charge";
    public const string ENEMY_GM_ROCK_ELEMENTAL_CHARGE_CAST = "enemy_gm_rock_elemental_charge_cast";

    /// <summary>
    /// The elder skeleton's step key is kept near the top with the other steps. These five keys add
    /// death, hit, idle, projectile and teleport events.
    /// </summary>
    public const string BOSS_ELDER_SKELETON_DEATH = "boss_elder_skeleton_death";
    public const string BOSS_ELDER_SKELETON_HIT = "boss_elder_skeleton_hit";
    public const string BOSS_ELDER_SKELETON_IDLE = "boss_elder_skeleton_idle";
    public const string BOSS_ELDER_SKELETON_SHOOT_PROJECTILE = "boss_elder_skeleton_shoot_projectile";
    public const string BOSS_ELDER_SKELETON_TELEPORT = "boss_elder_skeleton_teleport";

    public const string ENEMY_GM_SLIME_BONE_DEATH = "enemy_gm_slime_bone_death";
    public const string ENEMY_GM_SLIME_BONE_HIT = "enemy_gm_slime_bone_hit";
    public const string ENEMY_GM_SLIME_BONE_IDLE = "enemy_gm_slime_bone_idle";
    public const string ENEMY_GM_SLIME_STONE_DEATH = "enemy_gm_slime_stone_death";
    public const string ENEMY_GM_SLIME_STONE_HIT = "enemy_gm_slime_stone_hit";
    public const string ENEMY_GM_SLIME_STONE_IDLE = "enemy_gm_slime_stone_idle";
    public const string ENEMY_GM_SKELETON_DEATH = "enemy_gm_skeleton_death";
    public const string ENEMY_GM_SKELETON_HIT = "enemy_gm_skeleton_hit";
    public const string ENEMY_GM_SKELETON_IDLE = "enemy_gm_skeleton_idle";
    public const string ENEMY_GM_SKELETON_JUMP = "enemy_gm_skeleton_jump";

    /// <summary>
    /// The possessed skull has charge and let_go keys but no idle key. The sentry plant below has
    /// death and spit only.
    /// </summary>
    public const string ENEMY_GM_POSSESSED_SKULL_DEATH = "enemy_gm_possessed_skull_death";
    public const string ENEMY_GM_POSSESSED_SKULL_HIT = "enemy_gm_possessed_skull_hit";
    public const string ENEMY_GM_POSSESSED_SKULL_CHARGE = "enemy_gm_possessed_skull_charge";
    public const string ENEMY_GM_POSSESSED_SKULL_LET_GO = "enemy_gm_possessed_skull_let_go";
    public const string ENEMY_GM_SENTRYPLANT_DEATH = "enemy_gm_sentryplant_death";
    public const string ENEMY_GM_SENTRYPLANT_SPIT = "enemy_gm_sentryplant_spit";
    /// <summary>
    /// These prop keys sit under the enemy heading. The prop_ prefix, not the heading, is what
    /// groups them with the props further down.
    /// </summary>
    public const string DECO_CRYSTAL_MED_DEATH = "deco_crystal_med_death";
    public const string PROP_MINECART_FILLED_DEATH = "prop_minecart_filled_death";
    public const string PROP_MINECART_FILLED_HIT = "prop_minecart_filled_hit";
    public const string PROP_CANDLE_DEATH = "prop_candle_death";
    public const string PROP_MINECART_BROKEN_DEATH = "prop_minecart_broken_death";

    //Boss Beast
    public const string BC_BEAST_APPEAR = "bc_beast_appear";
    /// <summary>
    /// The beast boss keys use bc_beast_ in both name and value, while the beast arm keys below use
    /// boss_beast_. Code matching beast sounds by prefix has to check for both.
    /// </summary>
    public const string BC_BEAST_HIT = "bc_beast_hit";
    public const string BC_BEAST_CHARGE_PLAYER = "bc_beast_charge_player";
    public const string BC_BEAST_DEATHSCREAM = "bc_beast_deathscream";
    public const string BC_BEAST_MOUTHBEAM_CHARGE = "bc_beast_mouthbeam_charge";
    public const string BC_BEAST_MOUTHBEAM_SHOOT = "bc_beast_mouthbeam_shoot";
    public const string BC_BEAST_CROSS_CHARGE = "bc_beast_cross_charge";
    public const string BC_BEAST_CROSS_EXPLODE = "bc_beast_cross_explode";
    public const string BC_BEAST_EYE_SHOOT = "bc_beast_eye_shoot";
    public const string BC_BEAST_TELEPORT_PLAYER = "bc_beast_teleport_player";
    public const string BC_BEAST_DREAM_END = "bc_beast_dream_end";

    //Boss Beast props
    public const string BOSS_BEAST_ARM_HIT = "boss_beast_arm_Hit";
    /// <summary>
    /// The arm hit value one line up contains a capital H, so it does not equal
    /// "boss_beast_arm_hit" under ordinal comparison, while this death value is all lower case.
    /// </summary>
    public const string BOSS_BEAST_ARM_DEATH = "boss_beast_arm_death";

    //Prop parts
    public const string PROP_ARMOR_PIECE_DEATH = "prop_armor_piece_death";
    public const string PROP_ARMOR_PIECE_HIT = "prop_armor_piece_hit";

    //Enemy mimics
    public const string ENEMY_CHEST_MIMIC_DEATH = "enemy_chest_mimic_death";
    /// <summary>
    /// Besides the chest mimic, this heading holds the golden slime's death, hit and idle keys, a
    /// tome death key and a shopkeeper mask death key. The mask key orders its words as
    /// shopkeeper_corrupted, the reverse of the corrupted_shopkeeper keys below.
    /// </summary>
    public const string ENEMY_CHEST_MIMIC_HIT = "enemy_chest_mimic_hit";
    public const string ENEMY_SLIME_GOLDEN_DEATH= "enemy_slime_golden_death";
    public const string ENEMY_SLIME_GOLDEN_HIT = "enemy_slime_golden_hit";
    public const string ENEMY_SLIME_GOLDEN_IDLE = "enemy_slime_golden_idle";
    public const string ENEMY_INVINCIBILITY_TOME_DEATH = "enemy_invincibility_tome_death";
    public const string ENEMY_SHOPKEEPER_CORRUPTED_MASK_DEATH = "enemy_shopkeeper_corrupted_mask_death";
    //Boss Prison 
    public const string ENEMY_CORRUPTED_SHOPKEEPER_HIT = "enemy_corrupted_shopkeeper_hit";
    /// <summary>
    /// The keys under the Boss Prison heading use the ENEMY_ prefix, not BOSS_, and cover hit,
    /// death, projectile charge, shoot, explosion and rage. ENEMY_ALERT at the end names no
    /// creature.
    /// </summary>
    public const string ENEMY_CORRUPTED_SHOPKEEPER_DEATH = "enemy_corrupted_shopkeeper_death";
    public const string ENEMY_CORRUPTED_SHOPKEEPER_CHARGE_PROJECTILE = "enemy_corrupted_shopkeeper_charge_projectile";
    public const string ENEMY_CORRUPTED_SHOPKEEPER_SHOOT = "enemy_corrupted_shopkeeper_shoot";
    public const string ENEMY_CORRUPTED_SHOPKEEPER_EXPLOSION = "enemy_corrupted_shopkeeper_explosion";
    public const string ENEMY_CORRUPTED_SHOPKEEPER_RAGE = "enemy_corrupted_shopkeeper_rage";
    public const string ENEMY_ALERT = "enemy_alert";

    //Sword Ghost
    public const string GHOST_SWORD_BREAK = "ghost_sword_break";
    /// <summary>
    /// The ghost sword has four keys: break, parry, spawn and swing. It has no equip or unequip
    /// pair like the player's weapons.
    /// </summary>
    public const string GHOST_SWORD_PARRY = "ghost_sword_parry";
    public const string GHOST_SWORD_SPAWN = "ghost_sword_spawn";
    public const string GHOST_SWORD_SWING = "ghost_sword_swing";

    //Challenge ghost
    public const string CHALLENGE_GHOST_DEATH = "challenge_ghost_death";
    /// <summary>
    /// The challenge ghost's five keys share the challenge_ghost_ prefix. ENTER_CHALLENGE_DREAM
    /// further down starts with enter_ and so does not share it.
    /// </summary>
    public const string CHALLENGE_GHOST_SHOOT = "challenge_ghost_shoot";
    public const string CHALLENGE_GHOST_SPEECH = "challenge_ghost_speech";
    public const string CHALLENGE_GHOST_TELEPORT = "challenge_ghost_teleport";
    public const string CHALLENGE_GHOST_SCREAM = "challenge_ghost_scream";

    //Prop
    public const string PROP_POT_DEATH = "prop_pot_death";
    /// <summary>
    /// Pots have only death keys, in four kinds, plus the tap key in the Misc group. Crates have
    /// both hit and death keys in two sizes. Furniture and light props below have death keys only,
    /// and the shop gimmick has working, hit and loss keys.
    /// </summary>
    public const string PROP_POT_SMALL_DEATH = "prop_pot_small_death";
    public const string PROP_POT_MEDIUM_DEATH = "prop_pot_medium_death";
    public const string PROP_POT_GOLDEN_DEATH = "prop_pot_golden_death";
    public const string PROP_CRATE_SMALL_DEATH = "prop_crate_small_death";
    public const string PROP_CRATE_SMALL_HIT = "prop_crate_small_hit";
    public const string PROP_CRATE_DEATH = "prop_crate_death";
    public const string PROP_CRATE_HIT = "prop_crate_hit";
    public const string PROP_CHAIR_WOOD_DEATH = "prop_chair_wood_death";
    public const string PROP_TORCH_DEATH = "prop_torch_death";
    public const string PROP_SHELF_EMPTY_DEATH = "prop_shelf_empty_death";
    public const string PROP_SHELF_FULL_DEATH = "prop_shelf_full_death";
    public const string PROP_SHELF_FULL_BIG_DEATH = "prop_shelf_full_big_death";
    public const string PROP_WOODEN_CROSS_DEATH = "prop_wooden_cross_death";
    public const string PROP_PLANTLAMP_DEATH = "prop_plantlamp_death";
    public const string PROP_SHOP_GIMMICK_WORKING = "prop_shop_gimmick_working";
    public const string PROP_SHOP_GIMMICK_HIT = "prop_shop_gimmick_hit";
    public const string PROP_SHOP_GIMMICK_LOSS = "prop_shop_gimmick_loss";




    //Projectile 
    public const string PROJECTILE_PLANT_HOMING_HIT = "projectile_plant_homing_hit";
    /// <summary>
    /// Most projectile values end in _hit or _death. PROJECTILE_PLANT_ROTTEN ends with no event
    /// word and PROJECTILE_LM_SENTRY_SPLAT ends in _splat, so a check for the suffix would skip
    /// them.
    /// </summary>
    public const string PROJECTILE_PLANT_HOMING_DEATH = "projectile_plant_homing_death";
    public const string PROJECTILE_PLANT_4X_DEATH = "projectile_plant_4x_death";
    public const string PROJECTILE_PLANT_HOMING_NOXIOUS_HIT = "projectile_plant_homing_noxious_hit";
    public const string PROJECTILE_PLANT_HOMING_NOXIOUS_DEATH = "projectile_plant_homing_noxious_death";
    public const string PROJECTILE_WITHERED_ETHEREAL_DEATH = "projectile_withered_ethereal_death";
    public const string PROJECTILE_BOOK_EXPLODING_DEATH = "projectile_book_exploding_death";
    public const string PROJECTILE_LIBRARY_BOOK_DEATH = "projectile_library_book_death";
    public const string PROJECTILE_GREEN_SLIMESPIT_DEATH = "projectile_green_slimespit_death";
    public const string PROJECTILE_SKELETON_BOSS_DEATH = "projectile_skeleton_boss_death";
    public const string PROJECTILE_PLANT_ROTTEN = "projectile_plant_rotten";
    public const string PROJECTILE_SPORES_EXPLODING_DEATH = "projectile_spores_exploding_death";
    public const string PROJECTILE_MAGIC_DISC_DEATH = "projectile_magic_disc_death";
    /// <summary>
    /// This value uses mixed case and no underscore between its first words, so it has to be
    /// compared exactly as written.
    /// </summary>
    public const string ATTACKBEAMCORRUPTED_DEATH = "AttackBeamCorrupted_death";

    public const string PROJECTILE_BOOK_BOSS_HIT = "projectile_book_boss_hit";
    public const string PROJECTILE_BOOK_BOSS_DEATH = "projectile_book_boss_death";

    public const string PROJECTILE_STONE_CUBE_HIT = "projectile_stone_cube_hit";
    public const string PROJECTILE_STONE_CUBE_DEATH = "projectile_stone_cube_death";
    public const string PROJECTILE_LM_SENTRY_SPLAT = "projectile_lm_sentry_splat";


    //Effect 
    public const string EFFECT_FIRE = "effect_fire";
    /// <summary>
    /// The fire and poison effect keys are separate from WAND_SPECIAL_POISON_IMPACT and the wand
    /// fire keys. EFFECT_SLOWMOTION sits under the Upgrade heading rather than here.
    /// </summary>
    public const string EFFECT_POISON = "effect_poison";


    //Items 
    public const string ITEM_FOOD_APPLE_EAT = "item_food_apple_eat";
    /// <summary>
    /// The food keys, starting one line up, follow item_food_, then the food, then _eat, for eleven
    /// foods. DEATH_REVIVE_FOOD_EAT_FROM_SLOT under Consumables does not follow this pattern.
    /// </summary>
    public const string ITEM_FOOD_STEAK_EAT = "item_food_steak_eat";
    public const string ITEM_FOOD_DRAGONFRUIT_EAT = "item_food_dragonfruit_eat";
    public const string ITEM_FOOD_POTATO_EAT = "item_food_potato_eat";
    public const string ITEM_FOOD_YAM_EAT = "item_food_yam_eat";
    public const string ITEM_FOOD_BEET_EAT = "item_food_beet_eat";
    public const string ITEM_FOOD_PEAR_EAT = "item_food_pear_eat";
    public const string ITEM_FOOD_PLUM_EAT = "item_food_plum_eat";
    public const string ITEM_FOOD_ORANGE_EAT = "item_food_orange_eat";
    public const string ITEM_FOOD_CHICKEN_EAT = "item_food_chicken_eat";
    public const string ITEM_FOOD_CHEESE_EAT = "item_food_cheese_eat";


    //Chests
    public const string PROP_CHEST_DEFAULT_HIT = "prop_chest_default_hit";
    /// <summary>
    /// There is a hit key for both the default and golden chests, but only one open key, which
    /// names neither kind.
    /// </summary>
    public const string PROP_CHEST_OPEN = "prop_chest_open";
    public const string PROP_CHEST_GOLDEN_HIT = "prop_chest_golden_hit";

    //Potion
    public const string POTION_HIT = "potion_hit";
    /// <summary>
    /// POTION_DRINK further down is the only other potion key. It shares the potion_ prefix with
    /// these two.
    /// </summary>
    public const string POTION_DEATH = "potion_death";

    //NPC
    public const string NPC_SHOPKEEPER_DEFAULT_DEATH = "npc_shopkeeper_default_death";

    //Barricade
    public const string PROP_WOOD_BARRICADE_HIT = "prop_wood_barricade_hit";
    /// <summary>
    /// This heading also holds the secret entrance, spike and sacrifice statue keys. The statue's
    /// hit and death keys start with prop_, while its spawn and sacrifice keys do not.
    /// </summary>
    public const string PROP_WOOD_BARRICADE_DEATH = "prop_wood_barricade_death";
    public const string SECRET_ENTRANCE_DEATH = "secret_entrance_death";
    public const string ROCK_SPIKE_UP = "rock_spike_up";
    public const string CRYSTAL_SPIKE_UP = "crystal_spike_up";
    public const string SACRIFICE_STATUE_SPAWN_ITEM = "sacrifice_statue_spawn_item";
    public const string SACRIFICE_STATUE_SACRIFICE = "sacrifice_statue_sacrifice";
    public const string PROP_SACRIFICE_STATUE_HIT = "prop_sacrifice_statue_hit";
    public const string PROP_SACRIFICE_STATUE_DEATH = "prop_sacrifice_statue_death";

    //TRIGGERS
    public const string ARENA_RELICS_SPAWN_RELIC = "arena_relics_spawn_relic";
    //Shop button
    public const string SHOP_DEFAULT_BUY = "shop_default_buy";


    //Moving wall
    public const string MOVING_WALL_MOVE_OUT = "moving_wall_move_out";
    /// <summary>
    /// The wall move keys differ only in their last word, out or in. The monolith door key starts
    /// with monolith_, not door_, so it does not group with the door keys by prefix.
    /// </summary>
    public const string MOVING_WALL_MOVE_IN = "moving_wall_move_in";
    public const string MONOLITH_DOOR_OPEN = "monolith_door_open";


    //MISC
    public const string TRAP_ARROW = "Trap_Arrow";

    /// <summary>
    /// The monster spawn and barrier keys have no owner word in front, so they are not tied to any
    /// creature or prop by prefix.
    /// </summary>
    public const string MONSTER_SPAWN = "monster_spawn";
    public const string BARRIER_UP = "barrier_up";
    public const string BARRIER_DOWN = "barrier_down";

    /// <summary>
    /// ITEM_GRAB starts with item_, as the food and upgrade keys do, though it sits apart from both
    /// groups.
    /// </summary>
    public const string ITEM_GRAB = "item_grab";
    public const string TELEPORTER_TELEPORT = "teleporter_teleport";
    public const string CRITICAL_HIT = "critical_hit";
    public const string PROP_FALLING_PLATFORM_FALL = "prop_falling_platform_fall";
    public const string PROP_FALLING_PLATFORM_RUMBLE = "prop_falling_platform_rumble";
    /// <summary>
    /// The lock keys differ only in their last word. MULTI_LOCK_STEP under Arena starts with multi_
    /// instead.
    /// </summary>
    public const string LOCK_CANTOPEN = "lock_cantopen";
    public const string LOCK_OPEN = "lock_open";
    public const string SECRET_ENTRANCE_CEILING_DEATH = "secret_entrance_ceiling_death";

    //Equipments

    //Crossbow
    public const string CROSSBOW_SHOOT = "crossbow_shoot";
    /// <summary>
    /// The crossbow group, starting one line up, has eight keys. Its equip and unequip pair matches
    /// the ones for daggers and swords.
    /// </summary>
    public const string CROSSBOW_TRIGGER = "crossbow_trigger";
    public const string CROSSBOW_STRING = "crossbow_string";
    public const string CROSSBOW_LOAD = "crossbow_load";
    public const string CROSSBOW_BOLT_RETURNED = "crossbow_bolt_returned";
    public const string CROSSBOW_EQUIP = "crossbow_equip";
    public const string CROSSBOW_UNEQUIP = "crossbow_unequip";
    public const string CROSSBOW_BOLT_EXPLOSION = "crossbow_bolt_explosion";
    //daggers
    public const string DAGGER_EQUIP = "dagger_equip";
    /// <summary>
    /// The dagger group holds only equip and unequip keys. The impact keys name knife and sword,
    /// not dagger.
    /// </summary>
    public const string DAGGER_UNEQUIP = "dagger_unequip";

    //Tomes
    public const string TOME_CLOSE = "tome_close";
    /// <summary>
    /// The tome keys here share the tome_ prefix with TOME_CLOSE_SHIMMER_END, which is listed among
    /// the wand keys.
    /// </summary>
    public const string TOME_OPEN = "tome_open";
    public const string TOME_SWEEP_ATTACK = "tome_sweep_attack";

    //Wand
    public const string WAND_CHARGE = "wand_charge";
    /// <summary>
    /// The wand keys include special variants for fire, lightning start and end, and poison impact.
    /// The orb keys share the wand_orb_ prefix, and the two return keys differ only in their last
    /// word.
    /// </summary>
    public const string WAND_SWOOSH = "wand_swoosh";
    public const string WAND_FIRE_PARTICLES = "wand_fire_particles";
    public const string WAND_THROW_ORB = "wand_throw_orb";
    public const string WAND_ORB_IMPACT = "wand_orb_impact";
    public const string WAND_ORB_RETURN_COLLECT = "wand_orb_return_collect";
    public const string WAND_ORB_RETURN_TRAVEL = "wand_orb_return_travel";
    public const string WAND_THROW_ORB_SPECIAL_FIRE = "wand_throw_orb_special_fire";
    public const string WAND_SPECIAL_LIGHTNING_START = "wand_special_lightning_start";
    public const string WAND_SPECIAL_LIGHTNING_END = "wand_special_lightning_end";
    public const string WAND_SPECIAL_POISON_IMPACT = "wand_special_poison_impact";
    /// <summary>
    /// This key sits among the wand keys but starts with tome_close. A StartsWith test on
    /// TOME_CLOSE matches it as well as TOME_CLOSE itself.
    /// </summary>
    public const string TOME_CLOSE_SHIMMER_END = "tome_close_shimmer_end";
    public const string WAND_FIREBALL_THROW = "wand_fireball_throw";

    /// <summary>
    /// These four keys have no heading. Each starts with a different word, so none of them groups
    /// with another by prefix.
    /// </summary>
    public const string HOMEBASE_PLANK_BREAK = "homebase_plank_break";
    public const string ENTER_DUNGEON = "enter_dungeon";
    public const string BOSS_VICTORY = "boss_victory";
    public const string BOSS_TENSION = "boss_tension";

    // Stingers
    public const string START_STING_SHORT = "start_sting_short";
    /// <summary>
    /// The short and long start keys differ in their last word. GAME_OVER shares the heading but
    /// has no sting word.
    /// </summary>
    public const string START_STING_LONG = "start_sting_long";
    public const string GAME_OVER = "game_over";

    //Consumables
    public const string DEATH_REVIVE_FOOD_EAT_FROM_SLOT = "death_revive_food_eat_from_slot";

    //Hammer
    public const string SWINGING_AXE = "swinging_axe";

    //Swords
    public const string SWORD_EQUIP = "sword_equip";
    /// <summary>
    /// The sword group, starting one line up, has equip, unequip and swing keys. SWINGING_AXE under
    /// the Hammer heading is a separate key.
    /// </summary>
    public const string SWORD_UNEQUIP = "sword_unequip";
    public const string SWORD_SWING = "sword_swing";

    //Upgrade
    public const string ITEM_UPGRADE_PICKUP = "item_upgrade_pickup";
    /// <summary>
    /// The pickup and curse keys differ only in the _curse suffix, so a StartsWith test on
    /// ITEM_UPGRADE_PICKUP matches both.
    /// </summary>
    public const string ITEM_ETHEREALHEART_PICKUP = "item_etherealheart_pickup";
    public const string ITEM_UPGRADE_PICKUP_CURSE = "item_upgrade_pickup_curse";
    /// <summary>
    /// This key begins with effect_, the same prefix as EFFECT_FIRE and EFFECT_POISON, though it
    /// sits under a different heading.
    /// </summary>
    public const string EFFECT_SLOWMOTION = "effect_slowmotion";

    //Knife
    public const string KNIFE_THROW = "knife_throw";
    /// <summary>
    /// The knife group, starting one line up, has throw, equip, pullback and catch keys, but no
    /// unequip key unlike the sword, dagger and crossbow.
    /// </summary>
    public const string KNIFE_EQUIP = "knife_equip";
    public const string KNIFE_PULLBACK = "knife_pullback";
    public const string KNIFE_CATCH = "knife_catch";

    //Explosions
    public const string EXPLOSION_HUGE = "explosion_huge";
    /// <summary>
    /// Other explosion keys live outside this heading: CROSSBOW_BOLT_EXPLOSION,
    /// FLAIL_BOMB_EXPLOSION, ENEMY_ID_GOO_EXPLOSION and ENEMY_CORRUPTED_SHOPKEEPER_EXPLOSION.
    /// </summary>
    public const string EXPLOSION_SMALL = "explosion_small";
    public const string EXPLOSION_MAGIC = "explosion_magic";

    /// <summary>
    /// The coin and key pickup keys start with pickup_, unlike ITEM_UPGRADE_PICKUP, which ends with
    /// pickup.
    /// </summary>
    public const string PICKUP_COIN = "pickup_coin";
    public const string PICKUP_KEY = "pickup_key";

    public const string JOURNAL_PAGE_UNLOCK = "journal_page_unlock";
    public const string JOURNAL_PAGE_SCRIBBLING = "journal_page_scribbling";

    /// <summary>
    /// These player keys share the player_ prefix with the heart beat and the three step keys near
    /// the top of the class.
    /// </summary>
    public const string PLAYER_ACTIVATE_USABLE = "player_activate_usable";
    public const string PLAYER_HIT = "player_hit";
    public const string PLAYER_CLIMB = "player_climb";
    public const string PLAYER_EVADE = "player_evade";

    /// <summary>
    /// The open, close and clack keys share the speechbubble_ prefix.
    /// </summary>
    public const string SPEECHBUBBLE_OPEN = "speechbubble_open";
    public const string SPEECHBUBBLE_CLOSE = "speechbubble_close";
    public const string SPEECHBUBBLE_CLACK = "speechbubble_clack";

    public const string ACHIEVEMENT_UNLOCK = "achievement_unlock";
    public const string UPGRADE_UNLOCK = "upgrade_unlock";

    /// <summary>
    /// This value contains a capital L, so it has to be compared exactly as written.
    /// </summary>
    public const string TELEPORT_LOCO_TELEPORT = "teleport_Loco_teleport";

    public const string UI_BUTTON_CLICK = "ui_button_click";
    public const string UI_BUTTON_HOVER = "ui_button_hover";

    public const string POTION_DRINK = "potion_drink";
    public const string INVENTORY_OPEN = "inventory_open";
    public const string INVENTORY_CLOSE = "inventory_close";

    public const string ENTER_CHALLENGE_DREAM = "enter_challenge_dream";
    public const string TELEPORT_TO_OTHER_PLAYER = "teleport_to_other_player";
    /// <summary>
    /// ERROR is a real key with text, unlike NONE, whose value is null.
    /// </summary>
    public const string ERROR = "error";

    //Silent Steel Weapons
    public const string SFX_DEAFENING_BELL = "sfx_deafening_bell";
    /// <summary>
    /// This group uses an sfx_ prefix that no other group uses, followed by one name per item with
    /// no event word.
    /// </summary>
    public const string SFX_DOOR_CHIME = "sfx_door_chime";
    public const string SFX_DRAGON_LUNG = "sfx_dragon_lung";
    public const string SFX_GAPING_TOTEM = "sfx_gaping_totem";
    public const string SFX_GLOWING_ORANGE_SPOT = "sfx_glowing_orange_spot";
    public const string SFX_GOLD_CHIME = "sfx_gold_chime";
    public const string SFX_STRAIGHT_RAZOR = "sfx_straight_razor";
    public const string SFX_PACKRAT_MANDIBLE = "sfx_packrat_mandible";
    public const string SFX_PIT_FRIEND = "sfx_pit_friend";
    public const string SFX_SILKEN_TRESS = "sfx_silken_tress";
    public const string SFX_SILVER_SPOON = "sfx_silver_spoon";
    public const string SFX_MIASMIC_TOADSKIN = "sfx_miasmic_toadskin";

    //Arena
    public const string ARENA_RAISED_GROUND_MOVE = "arena_raised_ground_move";
    /// <summary>
    /// The Arena heading also covers a multi-lock step, a metal door and the flail keys, which
    /// share no arena_ prefix.
    /// </summary>
    public const string ARENA_TILE_COLLAPSE = "arena_tile_collapse";
    public const string ARENA_WALLS_MOVE = "arena_walls_move";
    public const string ARENA_FINISHED_WAVE_STING = "arena_finished_wave_sting";
    public const string ARENA_PODEST_EMERGE_FROM_GROUND = "arena_podest_emerge_from_ground";
    public const string ARENA_PODEST_MOVE = "arena_podest_move";
    public const string MULTI_LOCK_STEP = "multi_lock_step";
    public const string DOOR_DUNGEON_METAL_OPEN = "door_dungeon_metal_open";
    /// <summary>
    /// Flail impacts take impact_flail_ plus a surface and reuse surface words from the sword and
    /// knife pairs. The exception is projectile, which has no sword or knife key.
    /// </summary>
    public const string IMPACT_FLAIL_STONE = "impact_flail_stone";
    public const string IMPACT_FLAIL_WOOD = "impact_flail_wood";
    public const string IMPACT_FLAIL_METAL = "impact_flail_metal";
    public const string IMPACT_FLAIL_PROJECTILE = "impact_flail_projectile";
    public const string IMPACT_FLAIL_MONSTER = "impact_flail_monster";
    public const string IMPACT_FLAIL_BONE = "impact_flail_bone";
    public const string IMPACT_FLAIL_PLANT = "impact_flail_plant";
    public const string FLAIL_BOMB_EXPLOSION = "flail_bomb_explosion";
    public const string FLAIL_SWING = "flail_swing";
    public const string FLAIL_CHAIN_MOVEMENT = "flail_chain_movement";

    //Pot April Fools 2023
    public const string APRIL_FOOLS_POT_SCREAM = "april_fools_pot_scream";
    /// <summary>
    /// This value is the one above plus an extra suffix, so a StartsWith test with
    /// APRIL_FOOLS_POT_SCREAM matches both.
    /// </summary>
    public const string APRIL_FOOLS_POT_SCREAM_HABIE_ONLY = "april_fools_pot_scream_habie_only";
}
