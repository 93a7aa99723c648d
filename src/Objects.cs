/// <summary>
/// Declares a flat table of public string constants and nothing else: there is no state, no method
/// and no instance, and each member is read as Objects.NAME. Most values are the lower-case,
/// underscore-separated form of the constant's own name, so callers can name a key by symbol
/// instead of retyping a literal that could be misspelt. A few values keep capital letters, and
/// those must be copied exactly. No two values repeat, so every constant names a distinct key.
/// Because the members are const, the C# compiler copies each value into every place that reads it,
/// so a changed value reaches other assemblies only after they are rebuilt.
/// </summary>
public class Objects
{
    /// <summary>
    /// The ABBERRANT_ keys use the same prefix, tag and name pattern as the ENEMY_ keys further
    /// down, for example abberrant_og_bat beside enemy_og_bat. The two strings differ, so an
    /// equality test on one never matches the other. The spelling of the prefix is part of the
    /// value and must be kept as it stands.
    /// </summary>
    public const string ABBERRANT_FG_BOOK ="abberrant_fg_book";
    public const string ABBERRANT_FG_SLIME_PHASE ="abberrant_fg_slime_phase";
    public const string ABBERRANT_FG_WISP ="abberrant_fg_wisp";
    public const string ABBERRANT_ID_EXPLODING_MAGGOT ="abberrant_id_exploding_maggot";
    public const string ABBERRANT_ID_SLIME_BIG ="abberrant_id_slime_big";
    public const string ABBERRANT_OG_BAT ="abberrant_og_bat";
    public const string ABBERRANT_OG_PLANT_4X ="abberrant_og_plant_4x";
    public const string ABBERRANT_OG_SLIME_BULLET ="abberrant_og_slime_bullet";
    /// <summary>
    /// ARENA_MANAGER and ARENA_UNIVERSAL_TILE follow the snake-case rule. ARENAPREPARATIONUI,
    /// below, drops the underscores from its name and keeps its value in mixed case.
    /// </summary>
    public const string ARENA_MANAGER ="arena_manager";
    public const string ARENA_UNIVERSAL_TILE ="arena_universal_tile";
    /// <summary>
    /// The value is ArenaPreparationUI with capitals, not arenapreparationui. String equality in C#
    /// is ordinal and case-sensitive by default, so those two do not match, and callers should pass
    /// this constant rather than a lower-cased copy.
    /// </summary>
    public const string ARENAPREPARATIONUI ="ArenaPreparationUI";
    public const string AUGMENT_CRYSTAL ="augment_crystal";
    /// <summary>
    /// The three bookshelf keys, bookshelf_empty, bookshelf_full and bookshelf_full_big, are
    /// separate values. Choosing among them means choosing a string; there is no flag on a single
    /// key.
    /// </summary>
    public const string BOOKSHELF_EMPTY ="bookshelf_empty";
    public const string BOOKSHELF_FULL ="bookshelf_full";
    public const string BOOKSHELF_FULL_BIG ="bookshelf_full_big";
    /// <summary>
    /// The BOSS_ keys mix boss names with other entries such as boss_teleport_spawn_action and
    /// boss_waves_activator. Sharing the prefix does not make them interchangeable, because each
    /// string is matched whole.
    /// </summary>
    public const string BOSS_BOOK ="boss_book";
    public const string BOSS_DERANGED_ADVENTURER ="boss_deranged_adventurer";
    public const string BOSS_KING_SLIME ="boss_king_slime";
    public const string BOSS_MUSHROOM ="boss_mushroom";
    public const string BOSS_STONE_SKELETON ="boss_stone_skeleton";
    public const string BOSS_TELEPORT_SPAWN_ACTION ="boss_teleport_spawn_action";
    public const string BOSS_THE_BEAST ="boss_the_beast";
    public const string BOSS_WAVES_ACTIVATOR ="boss_waves_activator";
    /// <summary>
    /// The two ceiling keys share the ceiling_4x4_ stem, and the size text 4x4 is part of each
    /// value.
    /// </summary>
    public const string CEILING_4X4_OPENING ="ceiling_4x4_opening";
    public const string CEILING_4X4_STONE_SECRET_LID ="ceiling_4x4_stone_secret_lid";
    public const string CHALLENGE_DOOR ="challenge_door";
    public const string CHALLENGE_RUN_TRIAL ="challenge_run_trial";
    /// <summary>
    /// The CHAMPION_BG_ values carry the same bg tag as ENEMY_BG_POSSESSED_VINE. The tag is part of
    /// the string, so a new sibling key needs it too.
    /// </summary>
    public const string CHAMPION_BG_SLIME_ROTTEN ="champion_bg_slime_rotten";
    public const string CHAMPION_BG_WIGHT ="champion_bg_wight";
    public const string CLEAR_WATER ="clear_water";
    public const string COLLAPSED_TRANSITION ="collapsed_transition";
    /// <summary>
    /// The space after the equals sign here and in TRANSITION_BROKEN_BRIDGE is only formatting; the
    /// value itself has no leading space.
    /// </summary>
    public const string COMPANION_BEAST_ARM = "companion_beast_arm";
    public const string COMPANION_WISP_INVINCIBLE ="companion_wisp_invincible";
    /// <summary>
    /// CRATE_POT_GROUP has no prop_ prefix, unlike PROP_CRATE and PROP_POT_GROUP, so a prefix test
    /// on prop_ does not match it.
    /// </summary>
    public const string CRATE_POT_GROUP ="crate_pot_group";
    public const string CROSSBOW_IN_POI ="crossbow_in_poi";
    /// <summary>
    /// The DECO_ keys follow. Each one is lower-case deco_ followed by a descriptive suffix, and
    /// the suffix alone separates the keys.
    /// </summary>
    public const string DECO_BANNER_LARGE ="deco_banner_large";
    public const string DECO_BANNER_SMALL ="deco_banner_small";
    public const string DECO_CRADLE_LIGHT ="deco_cradle_light";
    public const string DECO_CROSS ="deco_cross";
    public const string DECO_CRYSTAL_BIG ="deco_crystal_big";
    /// <summary>
    /// The _RAINBOW keys add a suffix to an existing value: deco_crystal_big becomes
    /// deco_crystal_big_rainbow. A StartsWith test on deco_crystal_big matches both, while an
    /// equality test matches only one.
    /// </summary>
    public const string DECO_CRYSTAL_BIG_RAINBOW ="deco_crystal_big_rainbow";
    public const string DECO_CRYSTAL_GROUP ="deco_crystal_group";
    public const string DECO_CRYSTAL_LONG ="deco_crystal_long";
    public const string DECO_CRYSTAL_MED ="deco_crystal_med";
    /// <summary>
    /// DECO_CRYSTAL_MED and DECO_CRYSTAL_MEDI hold deco_crystal_med and deco_crystal_medi. The one
    /// extra letter makes them distinct keys, so neither can stand in for the other.
    /// </summary>
    public const string DECO_CRYSTAL_MEDI ="deco_crystal_medi";
    public const string DECO_CRYSTAL_SMALL ="deco_crystal_small";
    public const string DECO_CRYSTAL_VERYLONG ="deco_crystal_verylong";
    public const string DECO_CRYSTAL_VERYLONG_RAINBOW ="deco_crystal_verylong_rainbow";
    public const string DECO_FIREPLACE ="deco_fireplace";
    /// <summary>
    /// The grass keys differ only by suffix: group, high, med, rotten and tall. DECO_GRASSDOTS has
    /// no underscore after grass, so a prefix test on deco_grass_ misses it.
    /// </summary>
    public const string DECO_GRASS_GROUP ="deco_grass_group";
    public const string DECO_GRASS_HIGH ="deco_grass_high";
    public const string DECO_GRASS_MED ="deco_grass_med";
    public const string DECO_GRASS_ROTTEN ="deco_grass_rotten";
    public const string DECO_GRASS_TALL ="deco_grass_tall";
    public const string DECO_GRASSDOTS ="deco_grassdots";
    public const string DECO_GROUND_CANDLE ="deco_ground_candle";
    /// <summary>
    /// In numbered variants such as deco_groundvines_1 and deco_groundvines_2, the trailing digit
    /// is a character of the key. Nothing in this class reads it as a number.
    /// </summary>
    public const string DECO_GROUNDVINES_1 ="deco_groundvines_1";
    public const string DECO_GROUNDVINES_2 ="deco_groundvines_2";
    public const string DECO_HANGING_VINES ="deco_hanging_vines";
    public const string DECO_LEAVES ="deco_leaves";
    public const string DECO_LEAVES_HALF ="deco_leaves_half";
    public const string DECO_MUSHROOM ="deco_mushroom";
    public const string DECO_MUSHROOM_GROUP ="deco_mushroom_group";
    public const string DECO_NOXIOUS_WALLROOTS ="deco_noxious_wallroots";
    public const string DECO_PLANTLAMP ="deco_plantlamp";
    public const string DECO_PUS_BOTTOM ="deco_pus_bottom";
    public const string DECO_PUS_TOP ="deco_pus_top";
    public const string DECO_SKELETON ="deco_skeleton";
    public const string DECO_SKULL ="deco_skull";
    /// <summary>
    /// STALACMITE is spelled the same way in the name and in the value. Changing the value changes
    /// the key that every caller compares against, so renaming one side alone breaks the pairing.
    /// </summary>
    public const string DECO_STALACMITE_BIG ="deco_stalacmite_big";
    public const string DECO_STALACMITES ="deco_stalacmites";
    public const string DECO_STALACTITE_BIG ="deco_stalactite_big";
    public const string DECO_STALACTITES ="deco_stalactites";
    public const string DECO_STONEBULGE ="deco_stonebulge";
    public const string DECO_STONEBULGE_WIDE ="deco_stonebulge_wide";
    public const string DECO_TREE ="deco_tree";
    public const string DECO_TREE_STUMP ="deco_tree_stump";
    public const string DECO_WOOD_BEAM_2 ="deco_wood_beam_2";
    public const string DECO_WOOD_BEAM_4 ="deco_wood_beam_4";
    /// <summary>
    /// DOOR holds the bare key door. The longer door_ keys below are not equal to it.
    /// </summary>
    public const string DOOR ="door";
    /// <summary>
    /// The Door_Barricaded and Door_Boss values keep capital letters and a two-letter upper-case
    /// suffix (FL, OD, GM, LD), unlike the lower-case door_ keys. For example, Door_Boss_FL and
    /// door_boss_fl are different strings.
    /// </summary>
    public const string DOOR_BARRICADED_FL ="Door_Barricaded_FL";
    public const string DOOR_BARRICADED_OD ="Door_Barricaded_OD";
    /// <summary>
    /// Here only the leading D is a capital: the value is Door_barricaded_poi_transition, while its
    /// neighbours capitalise Barricaded. Copying the pattern of DOOR_BARRICADED_FL would give
    /// Door_Barricaded_poi_transition, which does not match.
    /// </summary>
    public const string DOOR_BARRICADED_POI_TRANSITION ="Door_barricaded_poi_transition";
    public const string DOOR_BOSS_FL ="Door_Boss_FL";
    public const string DOOR_BOSS_GM ="Door_Boss_GM";
    public const string DOOR_BOSS_LD ="Door_Boss_LD";
    public const string DOOR_BOSS_OD ="Door_Boss_OD";
    /// <summary>
    /// DOOR_CELL is lower-case, like the door_dungeon_4 family below, and has no suffix.
    /// </summary>
    public const string DOOR_CELL ="door_cell";
    public const string DOOR_DUNGEON_4 ="door_dungeon_4";
    public const string DOOR_DUNGEON_4_FL ="door_dungeon_4_fl";
    /// <summary>
    /// The door_dungeon_4 family builds each variant by adding segments to door_dungeon_4: _locked,
    /// _locked_blood, _locked_blood_fl_variant, _locked_coins. Here fl is lower-case, unlike the FL
    /// in Door_Barricaded_FL above.
    /// </summary>
    public const string DOOR_DUNGEON_4_LOCKED ="door_dungeon_4_locked";
    public const string DOOR_DUNGEON_4_LOCKED_BLOOD ="door_dungeon_4_locked_blood";
    public const string DOOR_DUNGEON_4_LOCKED_BLOOD_FL_VARIANT ="door_dungeon_4_locked_blood_fl_variant";
    public const string DOOR_DUNGEON_4_LOCKED_COINS ="door_dungeon_4_locked_coins";
    public const string DOOR_DUNGEON_4_MULTI_LOCKED ="door_dungeon_4_multi_locked";
    public const string DOOR_DUNGEON_4_RUSTY_BARS ="door_dungeon_4_rusty_bars";
    /// <summary>
    /// The secret-door values mix capitals and lower case within one string. Compare
    /// Door_Secret_Wall_8_FL_Variant with Door_Secret_Wall_8_poi_transition: each must be copied
    /// letter for letter.
    /// </summary>
    public const string DOOR_SECRET_BEHIND_BOOKSHELF ="Door_Secret_Behind_Bookshelf";
    public const string DOOR_SECRET_WALL_8 ="Door_Secret_Wall_8";
    public const string DOOR_SECRET_WALL_8_FL_VARIANT ="Door_Secret_Wall_8_FL_Variant";
    public const string DOOR_SECRET_WALL_8_POI_TRANSITION ="Door_Secret_Wall_8_poi_transition";
    /// <summary>
    /// The EFFECT_ keys are lower-case effect_ plus a suffix. Pairs such as effect_spike_attack and
    /// effect_spike_attack_circular are distinct strings, even though one extends the other.
    /// </summary>
    public const string EFFECT_CALCIFIED_PUSTULE ="effect_calcified_pustule";
    public const string EFFECT_DAMAGING_PROJECTILE_PARTICLES ="effect_damaging_projectile_particles";
    public const string EFFECT_ENEMY_ONFIRE ="effect_enemy_onfire";
    public const string EFFECT_ENEMY_ONPOISON ="effect_enemy_onpoison";
    public const string EFFECT_EXPLOSION_BIG ="effect_explosion_big";
    public const string EFFECT_EXPLOSION_CROSSBOWBOLT ="effect_explosion_crossbowbolt";
    public const string EFFECT_EXPLOSION_GOO ="effect_explosion_goo";
    public const string EFFECT_EXPLOSION_SMALL ="effect_explosion_small";
    public const string EFFECT_FAST_PARTICLE_CIRCLE ="effect_fast_particle_circle";
    public const string EFFECT_KNIFE_SCATTERSHOT ="effect_knife_scattershot";
    public const string EFFECT_MAGMA_ORB_EXPLOSION ="effect_magma_orb_explosion";
    public const string EFFECT_MAGMA_TRAIL ="effect_magma_trail";
    public const string EFFECT_POISON_TRAIL ="effect_poison_trail";
    public const string EFFECT_POISONOUS_GAS ="effect_poisonous_gas";
    public const string EFFECT_SPIKE_ATTACK ="effect_spike_attack";
    public const string EFFECT_SPIKE_ATTACK_CIRCULAR ="effect_spike_attack_circular";
    public const string EFFECT_SWOLLEN_TICK ="effect_swollen_tick";
    /// <summary>
    /// The ENEMY_ keys follow. After enemy_, most carry a short tag (bc, bg, fg, gm, id, ld, ns,
    /// og) and then a name. Some have no tag at all, such as enemy_mimic, enemy_golden_slime and
    /// enemy_test.
    /// </summary>
    public const string ENEMY_BC_SKULL_DARKNESS ="enemy_bc_skull_darkness";
    public const string ENEMY_BG_POSSESSED_VINE ="enemy_bg_possessed_vine";
    public const string ENEMY_CORRUPTED_SHOPKEEPER ="enemy_corrupted_shopkeeper";
    public const string ENEMY_FG_BOOK ="enemy_fg_book";
    public const string ENEMY_FG_BOOK_EXPLODING ="enemy_fg_book_exploding";
    public const string ENEMY_FG_ELEMENTAL_MAGIC ="enemy_fg_elemental_magic";
    public const string ENEMY_FG_POSSESSED_ARMOR ="enemy_fg_possessed_armor";
    public const string ENEMY_FG_SLIME_PHASE ="enemy_fg_slime_phase";
    public const string ENEMY_FG_TARGETING_BEAM ="enemy_fg_targeting_beam";
    public const string ENEMY_FG_WISP ="enemy_fg_wisp";
    public const string ENEMY_FG_WISP_GROUP ="enemy_fg_wisp_group";
    public const string ENEMY_GM_CRYSTAL_ELEMENTAL ="enemy_gm_crystal_elemental";
    public const string ENEMY_GM_POSSESSED_SKULL ="enemy_gm_possessed_skull";
    public const string ENEMY_GM_SENTRYPLANT ="enemy_gm_sentryplant";
    public const string ENEMY_GM_SKELETON ="enemy_gm_skeleton";
    public const string ENEMY_GM_SKELETON_MINER ="enemy_gm_skeleton_miner";
    public const string ENEMY_GM_SLIME_BONE ="enemy_gm_slime_bone";
    public const string ENEMY_GM_SLIME_STONE ="enemy_gm_slime_stone";
    public const string ENEMY_GOLDEN_POT ="enemy_golden_pot";
    public const string ENEMY_GOLDEN_SLIME ="enemy_golden_slime";
    /// <summary>
    /// ENEMY_GOO_EXPLODING and ENEMY_ID_GOO_EXPLODING differ only by the id_ segment:
    /// enemy_goo_exploding against enemy_id_goo_exploding. They are two separate keys.
    /// </summary>
    public const string ENEMY_GOO_EXPLODING ="enemy_goo_exploding";
    public const string ENEMY_ID_GOO_EXPLODING ="enemy_id_goo_exploding";
    public const string ENEMY_ID_MAGGOT ="enemy_id_maggot";
    public const string ENEMY_ID_MUSHROOM_ROTTEN ="enemy_id_mushroom_rotten";
    public const string ENEMY_ID_POSSESSED_AXE ="enemy_id_possessed_axe";
    public const string ENEMY_ID_SLIME ="enemy_id_slime";
    public const string ENEMY_ID_SLIME_BULLET ="enemy_id_slime_bullet";
    public const string ENEMY_ID_WIGHT ="enemy_id_wight";
    public const string ENEMY_INVINCIBILITY_TOME ="enemy_invincibility_tome";
    /// <summary>
    /// The ld-tagged crystal keys and ENEMY_GM_CRYSTAL_ELEMENTAL share the name crystal_elemental
    /// but differ in tag, so enemy_gm_crystal_elemental and enemy_ld_crystal_elemental never match
    /// each other.
    /// </summary>
    public const string ENEMY_LD_CRYSTAL_ELEMENTAL ="enemy_ld_crystal_elemental";
    public const string ENEMY_LD_FAT_SLIME_CRYSTAL ="enemy_ld_fat_slime_crystal";
    public const string ENEMY_LD_PLANT_CRYSTAL ="enemy_ld_plant_crystal";
    public const string ENEMY_LD_ROTATINGBEAM ="enemy_ld_rotatingbeam";
    public const string ENEMY_LD_SKELETON_CRYSTAL ="enemy_ld_skeleton_crystal";
    public const string ENEMY_LD_SLIME_CRYSTAL ="enemy_ld_slime_crystal";
    public const string ENEMY_MIMIC ="enemy_mimic";
    public const string ENEMY_NS_FLY ="enemy_ns_fly";
    public const string ENEMY_NS_FLY_GROUP ="enemy_ns_fly_group";
    public const string ENEMY_NS_FLY_HIVE ="enemy_ns_fly_hive";
    public const string ENEMY_NS_MAGGOT ="enemy_ns_maggot";
    public const string ENEMY_NS_POISON_SPITTER ="enemy_ns_poison_spitter";
    public const string ENEMY_NS_SLIME ="enemy_ns_slime";
    public const string ENEMY_NS_SLIME_ROTTEN ="enemy_ns_slime_rotten";
    public const string ENEMY_NS_SLIME_TINY ="enemy_ns_slime_tiny";
    public const string ENEMY_NS_WIGHT_DROWNED ="enemy_ns_wight_drowned";
    public const string ENEMY_OG_BAT ="enemy_og_bat";
    public const string ENEMY_OG_PLANT_4X ="enemy_og_plant_4x";
    public const string ENEMY_OG_PLANT_HOMING ="enemy_og_plant_homing";
    public const string ENEMY_OG_PLANT_ROTTEN ="enemy_og_plant_rotten";
    public const string ENEMY_OG_SLIME ="enemy_og_slime";
    public const string ENEMY_OG_SLIME_ARMORED ="enemy_og_slime_armored";
    public const string ENEMY_OG_SLIME_BIG ="enemy_og_slime_big";
    public const string ENEMY_OG_SLIME_BULLET ="enemy_og_slime_bullet";
    public const string ENEMY_OG_WIGHT ="enemy_og_wight";
    public const string ENEMY_OG_WIGHT_ADVANCED ="enemy_og_wight_advanced";
    public const string ENEMY_OG_WIGHT_CHAMPION ="enemy_og_wight_champion";
    public const string ENEMY_OG_WIGHT_CRAWLING ="enemy_og_wight_crawling";
    public const string ENEMY_POT_MIMIC ="enemy_pot_mimic";
    /// <summary>
    /// The enemy_spawn keys extend a common stem: enemy_spawn, _mp_extra, _o2, _o3 and
    /// _position_animation. A StartsWith test on enemy_spawn matches all five, while an equality
    /// test matches one.
    /// </summary>
    public const string ENEMY_SPAWN ="enemy_spawn";
    public const string ENEMY_SPAWN_MP_EXTRA ="enemy_spawn_mp_extra";
    public const string ENEMY_SPAWN_O2 ="enemy_spawn_o2";
    public const string ENEMY_SPAWN_O3 ="enemy_spawn_o3";
    public const string ENEMY_SPAWN_POSITION_ANIMATION ="enemy_spawn_position_animation";
    public const string ENEMY_TEST ="enemy_test";
    /// <summary>
    /// FLAIL_IN_POI, CROSSBOW_IN_POI and TOME_IN_POI share only the ending _in_poi. They are three
    /// independent values.
    /// </summary>
    public const string FLAIL_IN_POI ="flail_in_poi";
    /// <summary>
    /// The GROUND_ values keep sizes such as 4x4 and 1x4 in lower case with an x, so the size text
    /// is part of the key.
    /// </summary>
    public const string GROUND_4X4_METALGRID ="ground_4x4_metalgrid";
    public const string GROUND_4X4_STONE ="ground_4x4_stone";
    public const string GROUND_4X4_STONE_SOLID ="ground_4x4_stone_solid";
    public const string GROUND_4X4_STONE_SOLID_BOTTOMARC ="ground_4x4_stone_solid_bottomarc";
    public const string GROUND_4X4_THEMETRANSITION ="ground_4x4_themetransition";
    public const string GROUND_4X4_WOOD ="ground_4x4_wood";
    public const string GROUND_BRIDGE_1X4 ="ground_bridge_1x4";
    public const string HEDGE_1_MED ="hedge_1_med";
    public const string HEDGE_2_MED ="hedge_2_med";
    public const string HEDGE_4_MED ="hedge_4_med";
    /// <summary>
    /// ITEM_APPLE and ITEM_FOOD_APPLE hold different values, item_apple and item_food_apple, so one
    /// cannot be used where the other is expected.
    /// </summary>
    public const string ITEM_APPLE ="item_apple";
    public const string ITEM_COIN ="item_coin";
    public const string ITEM_ETHEREAL_HEART ="item_ethereal_heart";
    public const string ITEM_FOOD_APPLE ="item_food_apple";
    public const string ITEM_FOOD_BEET ="item_food_beet";
    public const string ITEM_FOOD_CHEESE ="item_food_cheese";
    public const string ITEM_FOOD_CHICKEN ="item_food_chicken";
    public const string ITEM_FOOD_DRAGONFRUIT ="item_food_dragonfruit";
    public const string ITEM_FOOD_ORANGE ="item_food_orange";
    public const string ITEM_FOOD_PEAR ="item_food_pear";
    public const string ITEM_FOOD_PLUM ="item_food_plum";
    public const string ITEM_FOOD_POTATO ="item_food_potato";
    public const string ITEM_FOOD_STEAK ="item_food_steak";
    public const string ITEM_FOOD_YAM ="item_food_yam";
    public const string ITEM_JOURNAL_PAGE ="item_journal_page";
    public const string ITEM_KEY ="item_key";
    public const string ITEM_ORB ="item_orb";
    /// <summary>
    /// The item_podest values chain suffixes onto item_podest, the longest being
    /// item_podest_choose_one_for_every_player. Each is a separate exact key.
    /// </summary>
    public const string ITEM_PODEST ="item_podest";
    public const string ITEM_PODEST_CHOOSE_ONE ="item_podest_choose_one";
    public const string ITEM_PODEST_CHOOSE_ONE_FOR_EVERY_PLAYER ="item_podest_choose_one_for_every_player";
    public const string ITEM_PODEST_FOOD_AFTER_BOSS ="item_podest_food_after_boss";
    public const string ITEM_SPAWN ="item_spawn";
    /// <summary>
    /// The ITEM_UPGRADE_ values are lower-case except item_upgrade_goldenChest, whose capital C
    /// must be kept. Under case-sensitive equality, item_upgrade_goldenchest would not match.
    /// </summary>
    public const string ITEM_UPGRADE_ALL ="item_upgrade_all";
    public const string ITEM_UPGRADE_BOSS ="item_upgrade_boss";
    public const string ITEM_UPGRADE_CHEST ="item_upgrade_chest";
    public const string ITEM_UPGRADE_CURSES ="item_upgrade_curses";
    public const string ITEM_UPGRADE_GOLDENCHEST ="item_upgrade_goldenChest";
    public const string ITEM_UPGRADE_PODEST ="item_upgrade_podest";
    public const string ITEM_UPGRADE_SHOP ="item_upgrade_shop";
    public const string ITEM_UPGRADE_SPECIAL ="item_upgrade_special";
    public const string LOOK_AT_HINT ="look_at_hint";
    public const string LORE_EVENT ="lore_event";
    public const string LUMINOUS_DEPTHS_AMBIANCE ="luminous_depths_ambiance";
    public const string MARK_RECHARGE_ORB ="mark_recharge_orb";
    public const string MONOLITH_DOOR ="monolith_door";
    public const string NOXIOUS_WASTE_POOL ="noxious_waste_pool";
    public const string NPC_GHOST_FREED ="npc_ghost_freed";
    public const string NPC_KICKSTARTER_BAISLEY ="npc_kickstarter_baisley";
    public const string NPC_KICKSTARTER_CAT ="npc_kickstarter_cat";
    public const string NPC_KICKSTARTER_RADAR_MAN ="npc_kickstarter_radar_man";
    public const string NPC_KICKSTARTER_THE_MORRIGAN ="npc_kickstarter_the_morrigan";
    public const string NPC_SHOPKEEPER ="npc_shopkeeper";
    /// <summary>
    /// The PILLAR_ keys pair a number with an optional _collapsed suffix. pillar_3 and
    /// pillar_3_collapsed are independent strings, and this class implies no link between them.
    /// </summary>
    public const string PILLAR_3 ="pillar_3";
    public const string PILLAR_3_COLLAPSED ="pillar_3_collapsed";
    public const string PILLAR_4 ="pillar_4";
    public const string PILLAR_5 ="pillar_5";
    public const string PILLAR_5_COLLAPSED ="pillar_5_collapsed";
    public const string PILLAR_6 ="pillar_6";
    public const string PILLAR_THIN_WOOD ="pillar_thin_wood";
    public const string PILLAR_THIN_WOOD_BIG ="pillar_thin_wood_big";
    public const string PILLAR_THIN_WOOD_CURVED ="pillar_thin_wood_curved";
    public const string PIT_4_MUD ="pit_4_mud";
    public const string PLANK ="plank";
    public const string PLAYER_TELEPORT_PARTICLES ="player_teleport_particles";
    /// <summary>
    /// PLAYERFISHINGROD holds PlayerFishingRod in mixed case, another exception to the snake-case
    /// pattern.
    /// </summary>
    public const string PLAYERFISHINGROD ="PlayerFishingRod";
    /// <summary>
    /// The PROJECTILE_ keys are all lower-case projectile_ plus a suffix.
    /// </summary>
    public const string PROJECTILE_BOOK_EXPLODING ="projectile_book_exploding";
    public const string PROJECTILE_CHAMPION_DAMAGEPARTICLE ="projectile_champion_damageparticle";
    public const string PROJECTILE_GREEN_SLIMESPIT ="projectile_green_slimespit";
    public const string PROJECTILE_LIBRARY_BOOK ="projectile_library_book";
    public const string PROJECTILE_MAGIC_DISC ="projectile_magic_disc";
    public const string PROJECTILE_NOXIOUS_HOMINGPLANT ="projectile_noxious_homingplant";
    public const string PROJECTILE_PERISHED_SENTRY ="projectile_perished_sentry";
    public const string PROJECTILE_PLANT_4X ="projectile_plant_4x";
    public const string PROJECTILE_PLANT_HOMING ="projectile_plant_homing";
    public const string PROJECTILE_PLANT_ROTTEN ="projectile_plant_rotten";
    public const string PROJECTILE_SPORES_EXPLODING ="projectile_spores_exploding";
    /// <summary>
    /// The PROP_ keys are all lower-case prop_ plus a suffix. Related sizes and counts, such as
    /// crate, crate_small, crate_stacked_double and crate_stacked_triple, are separate keys.
    /// </summary>
    public const string PROP_BUNK_BED ="prop_bunk_bed";
    public const string PROP_BUTTON_USELESS_HOMEBASE ="prop_button_useless_homebase";
    public const string PROP_CHAIR ="prop_chair";
    public const string PROP_CHANDELIER ="prop_chandelier";
    public const string PROP_CHEST_CHALLENGE ="prop_chest_challenge";
    public const string PROP_CHEST_DEFAULT ="prop_chest_default";
    public const string PROP_CHEST_GOLDEN ="prop_chest_golden";
    public const string PROP_CRATE ="prop_crate";
    public const string PROP_CRATE_SMALL ="prop_crate_small";
    public const string PROP_CRATE_SMALL_APRIL_FOOLS ="prop_crate_small_april_fools";
    public const string PROP_CRATE_STACKED_DOUBLE ="prop_crate_stacked_double";
    public const string PROP_CRATE_STACKED_TRIPLE ="prop_crate_stacked_triple";
    public const string PROP_DAMAGING_GRASS ="prop_damaging_grass";
    public const string PROP_DROP_DOOR_1 ="prop_drop_door_1";
    public const string PROP_DROP_DOOR_4 ="prop_drop_door_4";
    public const string PROP_DUNGEON_TORCH ="prop_dungeon_torch";
    public const string PROP_FLOATING_PLATFORM_GROUP ="prop_floating_platform_group";
    public const string PROP_FLOATING_PLATFORM_SINGLE ="prop_floating_platform_single";
    public const string PROP_HANGING_RING ="prop_hanging_ring";
    public const string PROP_HANGING_RING_DEPTHS ="prop_hanging_ring_depths";
    public const string PROP_HANGING_RING_GROUP ="prop_hanging_ring_group";
    public const string PROP_HANGING_WIGHT ="prop_hanging_wight";
    public const string PROP_LADDER ="prop_ladder";
    public const string PROP_LADDER_LONG ="prop_ladder_long";
    public const string PROP_MERCHANT_TELE_ORB_COUNTER ="prop_merchant_tele_orb_counter";
    public const string PROP_MINECART_BROKEN ="prop_minecart_broken";
    public const string PROP_MINECART_CRYSTALS ="prop_minecart_crystals";
    public const string PROP_PILLAR_PLATFORM_WOOD_2 ="prop_pillar_platform_wood_2";
    public const string PROP_PILLAR_PLATFORM_WOOD_4 ="prop_pillar_platform_wood_4";
    public const string PROP_PILLAR_PLATFORM_WOOD_WALL ="prop_pillar_platform_wood_wall";
    public const string PROP_PILLAR_PLATFORM_WOOD_WALL_CORNER ="prop_pillar_platform_wood_wall_corner";
    public const string PROP_POT ="prop_pot";
    public const string PROP_POT_APRIL_FOOLS ="prop_pot_april_fools";
    public const string PROP_POT_GOLDEN ="prop_pot_golden";
    public const string PROP_POT_GROUP ="prop_pot_group";
    public const string PROP_POT_SMALL ="prop_pot_small";
    public const string PROP_RUSTY_BARS ="prop_rusty_bars";
    public const string PROP_SCRYING_GLASS_AUGMENT_CRYSTALS ="prop_scrying_glass_augment_crystals";
    public const string PROP_SCRYING_GLASS_DONATING ="prop_scrying_glass_donating";
    public const string PROP_SCRYING_GLASS_WEAPON_PARTS ="prop_scrying_glass_weapon_parts";
    public const string PROP_SEWERS_BIGPIPE ="prop_sewers_bigpipe";
    /// <summary>
    /// The shop gimmick values contain digits (10coinsforkey, 5coinsforkey, healfor25). These are
    /// characters of the key; nothing in this class turns them into amounts.
    /// </summary>
    public const string PROP_SHOPGIMMICK_10COINSFORKEY ="prop_shopgimmick_10coinsforkey";
    public const string PROP_SHOPGIMMICK_5COINSFORKEY ="prop_shopgimmick_5coinsforkey";
    public const string PROP_SHOPGIMMICK_5COINSFORRANDOM ="prop_shopgimmick_5coinsforrandom";
    public const string PROP_SHOPGIMMICK_HEALFOR25 ="prop_shopgimmick_healfor25";
    public const string PROP_SHOPGIMMICK_RANDOM ="prop_shopgimmick_random";
    public const string PROP_SHOPPING_COUNTER ="prop_shopping_counter";
    public const string RAILING_1 ="railing_1";
    public const string RAILING_2 ="railing_2";
    public const string RAILING_4 ="railing_4";
    /// <summary>
    /// RUNPREPARATIONUI and SEERCHALLENGEUI, like ARENAPREPARATIONUI, hold mixed-case values ending
    /// in UI.
    /// </summary>
    public const string RUNPREPARATIONUI ="RunPreparationUI";
    public const string SACRIFICE_STATUE ="sacrifice_statue";
    public const string SAVE_RUN_OBJECT ="save_run_object";
    public const string SEERCHALLENGEUI ="SeerChallengeUI";
    public const string SHOP_BUY_AREA ="shop_buy_area";
    public const string SPAWN_JOURNAL_PAGE_ON_DUNGEON_ENCOUNTER ="spawn_journal_page_on_dungeon_encounter";
    /// <summary>
    /// The SPECIAL_ values are lower-case special_ plus a suffix, and the three special_beast_ keys
    /// share that longer stem.
    /// </summary>
    public const string SPECIAL_BEAST_PHASE2_POSSIBLE_POSITION ="special_beast_phase2_possible_position";
    public const string SPECIAL_BEAST_SPAWN_ENEMY ="special_beast_spawn_enemy";
    public const string SPECIAL_BEAST_TELEPORT_TO_OUTSIDE_ROOM ="special_beast_teleport_to_outside_room";
    public const string SPECIAL_RANDOM_LOOT ="special_random_loot";
    public const string SPECIAL_SPAWN_ENTRANCE_DUNGEON ="special_spawn_entrance_dungeon";
    public const string SPECIAL_WALL_COLLAPSED_START_OF_DUNGEON ="special_wall_collapsed_start_of_dungeon";
    /// <summary>
    /// spikes_moving and spikes_permanent share a stem and differ by suffix only.
    /// </summary>
    public const string SPIKES_MOVING ="spikes_moving";
    public const string SPIKES_PERMANENT ="spikes_permanent";
    public const string STONE_CUBE_BIG ="stone_cube_big";
    public const string STONE_CUBE_SMALL ="stone_cube_small";
    public const string SWINGING_AXE ="swinging_axe";
    public const string TABLE ="table";
    public const string TABLE_BROKEN_1 ="table_broken_1";
    public const string TABLE_BROKEN_2 ="table_broken_2";
    public const string TABLE_SQUARE ="table_square";
    public const string TABLE_VARIANT ="table_variant";
    public const string TELEPORTER ="teleporter";
    public const string TOME_IN_POI ="tome_in_poi";
    public const string TORCH_GROUND ="torch_ground";
    public const string TRANSITION_BROKEN_BRIDGE = "transition_broken_bridge";
    public const string TRAP_ARROW_TRAP ="trap_arrow_trap";
    public const string TRAP_LIBRARY_SHOOTER ="trap_library_shooter";
    /// <summary>
    /// The WALL_ values carry tags such as h3_ and h6_ followed by a number and an optional suffix,
    /// as in wall_h3_4 and wall_h3_4_block.
    /// </summary>
    public const string WALL_BUMPY_ADDITION ="wall_bumpy_addition";
    public const string WALL_BUMPY_ADDITION_CRYSTAL ="wall_bumpy_addition_crystal";
    public const string WALL_BUMPY_ADDITION_SMALL ="wall_bumpy_addition_small";
    public const string WALL_CELL_1 ="wall_cell_1";
    public const string WALL_CELL_BENT ="wall_cell_bent";
    public const string WALL_CELL_DOOR_1 ="wall_cell_door_1";
    public const string WALL_CELL_DOOR_4 ="wall_cell_door_4";
    public const string WALL_COLLAPSED_ALT ="wall_collapsed_alt";
    public const string WALL_COLLAPSED_SMALL ="wall_collapsed_small";
    public const string WALL_CUPBOARD ="wall_cupboard";
    public const string WALL_ENTRY_SECRET_THIN ="wall_entry_secret_thin";
    public const string WALL_ENTRY_THIN ="wall_entry_thin";
    public const string WALL_H3_1 ="wall_h3_1";
    public const string WALL_H3_2 ="wall_h3_2";
    public const string WALL_H3_2_BOX ="wall_h3_2_box";
    public const string WALL_H3_3_BLOCK ="wall_h3_3_block";
    public const string WALL_H3_4 ="wall_h3_4";
    public const string WALL_H3_4_BLOCK ="wall_h3_4_block";
    public const string WALL_H6_1 ="wall_h6_1";
    public const string WALL_H6_2 ="wall_h6_2";
    public const string WALL_H6_4 ="wall_h6_4";
    /// <summary>
    /// The themetransition pair differs only by the _flipped suffix.
    /// </summary>
    public const string WALL_H6_4_THEMETRANSITION ="wall_h6_4_themetransition";
    public const string WALL_H6_4_THEMETRANSITION_FLIPPED ="wall_h6_4_themetransition_flipped";
    public const string WALL_PIT_2 ="wall_pit_2";
    public const string WALL_PIT_4 ="wall_pit_4";
    public const string WALL_ROUNDED_ADDITION_SINGLE ="wall_rounded_addition_single";
    public const string WALL_SMALLENTRANCE ="wall_smallentrance";
    /// <summary>
    /// wallblock_1x1 and wallplank have no underscore after wall, so a prefix test on wall_ misses
    /// them.
    /// </summary>
    public const string WALLBLOCK_1X1 ="wallblock_1x1";
    public const string WALLPLANK ="wallplank";
    /// <summary>
    /// Some WEAPON_PLAYER_ values extend another: weapon_player_crossbow_bolt extends
    /// weapon_player_crossbow, and weapon_player_flail_bomb extends weapon_player_flail. A prefix
    /// test catches both members of each pair.
    /// </summary>
    public const string WEAPON_PLAYER_CROSSBOW ="weapon_player_crossbow";
    public const string WEAPON_PLAYER_CROSSBOW_BOLT ="weapon_player_crossbow_bolt";
    public const string WEAPON_PLAYER_DAGGER ="weapon_player_dagger";
    public const string WEAPON_PLAYER_FLAIL ="weapon_player_flail";
    public const string WEAPON_PLAYER_FLAIL_BOMB ="weapon_player_flail_bomb";
    public const string WEAPON_PLAYER_MAGIC_BOOK ="weapon_player_magic_book";
    public const string WEAPON_PLAYER_MAGIC_ORB ="weapon_player_magic_orb";
    public const string WEAPON_PLAYER_MAGIC_ORB_PROJECTILE ="weapon_player_magic_orb_projectile";
    public const string WEAPON_PLAYER_SWORD ="weapon_player_sword";
    public const string WEAPON_PLAYER_THROWING_KNIFE ="weapon_player_throwing_knife";
    /// <summary>
    /// WOOD_PLANK_HUGE, PLANK and WALLPLANK are three unrelated values that share no common prefix.
    /// </summary>
    public const string WOOD_PLANK_HUGE ="wood_plank_huge";
}
