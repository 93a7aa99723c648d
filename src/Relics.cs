/*
 * Lists relic identifiers as compile-time string constants. Each value is its constant name in
 * lowercase, with underscores unchanged. Because const values are built into each caller, changing
 * a value needs every using assembly rebuilt. Any stored or compared copy of the old string would
 * also stop matching. The constants cover plain relics, a family of arena curses and a family of
 * "mark" relics that share a _mark suffix.
 */
using UnityEngine;

public class Relics 
{
	/// <summary>
	/// The constants run in alphabetical order of their uppercase names, ranked by ASCII. An
	/// underscore sorts after letters, so BLOODY_FINGERPRINT comes before BLOOD_SAUSAGE. Keep this
	/// order when adding a relic.
	/// </summary>
	public const string ABACUS_BEAD = "abacus_bead";
	/// <summary>
	/// Possessive names drop the apostrophe, as in alchemists_mark, and a lookup must use that
	/// spelling.
	/// </summary>
	public const string ALCHEMISTS_MARK = "alchemists_mark";
	public const string ANARCHISTS_BRAND = "anarchists_brand";
	public const string ANARCHISTS_MARK = "anarchists_mark";
	/// <summary>
	/// All nine arena curses share the prefix arena_curse_of_, and no other relic value starts with
	/// it, so a prefix check selects exactly this group.
	/// </summary>
	public const string ARENA_CURSE_OF_BINDING = "arena_curse_of_binding";
	public const string ARENA_CURSE_OF_FAMINE = "arena_curse_of_famine";
	public const string ARENA_CURSE_OF_FRAILTY = "arena_curse_of_frailty";
	public const string ARENA_CURSE_OF_HASTE = "arena_curse_of_haste";
	public const string ARENA_CURSE_OF_LEADEN_FEET = "arena_curse_of_leaden_feet";
	public const string ARENA_CURSE_OF_RETRIBUTION = "arena_curse_of_retribution";
	public const string ARENA_CURSE_OF_THE_HORDE = "arena_curse_of_the_horde";
	public const string ARENA_CURSE_OF_VITALITY = "arena_curse_of_vitality";
	public const string ARENA_CURSE_OF_WRATH = "arena_curse_of_wrath";
	/// <summary>
	/// The _mark relics are spread through the alphabet, not kept together. Code that needs all of
	/// them has to match the suffix rather than a range of entries.
	/// </summary>
	public const string ASCETICS_MARK = "ascetics_mark";
	public const string ASSASSINS_MARK = "assassins_mark";
	public const string AVENGING_ANGLE = "avenging_angle";
	public const string BAMBOO_FIRECRACKER = "bamboo_firecracker";
	public const string BARGAIN_SIGNED_IN_BLOOD = "bargain_signed_in_blood";
	public const string BAT_EAR = "bat_ear";
	public const string BEE_STINGER = "bee_stinger";
	public const string BEFOULING_SLUDGE = "befouling_sludge";
	public const string BELOVED_KEEPSAKE = "beloved_keepsake";
	public const string BERSERKERS_MARK = "berserkers_mark";
	public const string BITTER_TEARS = "bitter_tears";
	public const string BLACK_BOX = "black_box";
	public const string BLOODSHOT_EYE = "bloodshot_eye";
	public const string BLOODY_FINGERPRINT = "bloody_fingerprint";
	public const string BLOOD_SAUSAGE = "blood_sausage";
	public const string BLUNTED_KNUCKLEBONE = "blunted_knucklebone";
	public const string BONE_DICE = "bone_dice";
	public const string BOTTLED_LIGHTNING = "bottled_lightning";
	public const string BROKEN_SHACKLE = "broken_shackle";
	public const string BROKEN_SHIELD = "broken_shield";
	public const string BURLAP_BLINDFOLD = "burlap_blindfold";
	public const string CAGED_MATCH = "caged_match";
	public const string CALCIFIED_PUSTULE = "calcified_pustule";
	public const string CATGUT_MESH = "catgut_mesh";
	public const string CHARM_OF_A_FIRST_LOVE = "charm_of_a_first_love";
	public const string CHICKEN_DINNER = "chicken_dinner";
	public const string CINCHED_BELT = "cinched_belt";
	public const string CLOCK_KEY = "clock_key";
	public const string COVETOUS_HEART = "covetous_heart";
	public const string CRACKED_POWDERHORN = "cracked_powderhorn";
	public const string CURSED_KNIFE = "cursed_knife";
	/// <summary>
	/// CUSTOMER_CARD and VALUED_CUSTOMER_CARD are different strings, and neither contains the other
	/// as a prefix. An exact comparison is needed to tell them apart.
	/// </summary>
	public const string CUSTOMER_CARD = "customer_card";
	public const string DEAD_WEIGHT = "dead_weight";
	public const string DEAFENING_BELL = "deafening_bell";
	/// <summary>
	/// The value splits the word with an underscore as dis_armor, so a lookup for "disarmor" would
	/// not match.
	/// </summary>
	public const string DIS_ARMOR = "dis_armor";
	public const string DOOR_CHIME = "door_chime";
	public const string DOWRY_CHEST = "dowry_chest";
	public const string DRAGON_LUNG = "dragon_lung";
	public const string DUELING_GLOVE = "dueling_glove";
	public const string DURIAN_HUSK = "durian_husk";
	public const string EMBROIDERED_SLEEVE = "embroidered_sleeve";
	public const string ENGAGEMENT_RING = "engagement_ring";
	public const string ESTATE_KEYS = "estate_keys";
	public const string EXOTIC_SPICE = "exotic_spice";
	public const string FOAM_BAT = "foam_bat";
	public const string FORGE_EMBERS = "forge_embers";
	public const string FOSSILIZED_LEECH = "fossilized_leech";
	/// <summary>
	/// The _new suffix is part of both the name and the value. Because of it the entry sorts under
	/// F next to FOSSILIZED_LEECH, and it is not a separate version key.
	/// </summary>
	public const string FOUR_LEAF_CLOVER_NEW = "four_leaf_clover_new";
	public const string FRAGRANCED_LETTER = "fragranced_letter";
	public const string FUNGAL_GROWTH = "fungal_growth";
	public const string GAMBLERS_MARK = "gamblers_mark";
	public const string GAPING_TOTEM = "gaping_totem";
	public const string GLASS_CANNON = "glass_cannon";
	public const string GLOWING_SPOT = "glowing_spot";
	public const string GLUTTONS_MARK = "gluttons_mark";
	public const string GNAWED_OFF_PAW = "gnawed_off_paw";
	/// <summary>
	/// The chime relics are spread across the list (DOOR, GOLD, SILVER) because sorting is by the
	/// first word.
	/// </summary>
	public const string GOLD_CHIME = "gold_chime";
	public const string GOLD_TOOTH = "gold_tooth";
	public const string GRANITE_PESTLE = "granite_pestle";
	public const string GRINNING_TOTEM = "grinning_totem";
	public const string GRUESOME_TROPHY = "gruesome_trophy";
	public const string HAGGLERS_MARK = "hagglers_mark";
	public const string HALVED_WORM = "halved_worm";
	public const string HAT_BUCKLE = "hat_buckle";
	public const string HEALERS_MARK = "healers_mark";
	public const string HEARTSTRING_HARP = "heartstring_harp";
	public const string HEAVY_YOKE = "heavy_yoke";
	public const string HOLY_UNDERWEAR = "holy_underwear";
	public const string HUMMINGBIRD_FEATHER = "hummingbird_feather";
	public const string IMPASSIONED_HEART = "impassioned_heart";
	public const string INCENTIVES_FLYER = "incentives_flyer";
	public const string INNOCENTS_MARK = "innocents_mark";
	public const string IRON_STOMACH = "iron_stomach";
	public const string JADE_TURTLESHELL = "jade_turtleshell";
	public const string JAIL_KEYS = "jail_keys";
	public const string JOUSTING_LANCE = "jousting_lance";
	public const string KNIGHTS_MARK = "knights_mark";
	public const string LOBSTER_BIB = "lobster_bib";
	public const string LOCKPICK_SET = "lockpick_set";
	public const string LOST_LODESTONE = "lost_lodestone";
	public const string LUCKY_HORSESHOE = "lucky_horseshoe";
	public const string MAGICIANS_MARK = "magicians_mark";
	public const string MAGPIE_WING = "magpie_wing";
	public const string MERCHANTS_MARK = "merchants_mark";
	public const string MESSENGERS_MARK = "messengers_mark";
	public const string MIASMIC_TOADSKIN = "miasmic_toadskin";
	public const string MINERS_MARK = "miners_mark";
	public const string MYOPIC_LENS = "myopic_lens";
	/// <summary>
	/// The value keeps the spelling "oroborous" exactly as written.
	/// </summary>
	public const string NEEDLE_OF_OROBOROUS = "needle_of_oroborous";
	public const string OLD_POUCH = "old_pouch";
	public const string OMINOUS_FINGERPRINT = "ominous_fingerprint";
	public const string OVERSTOCK_FLYER = "overstock_flyer";
	public const string PACKRAT_MANDIBLE = "packrat_mandible";
	public const string PENITENTS_MARK = "penitents_mark";
	public const string PENNY_WHISTLE = "penny_whistle";
	public const string PICKAXE_HEAD = "pickaxe_head";
	public const string PIT_FRIEND = "pit_friend";
	public const string PORCUPINE_QUILLS = "porcupine_quills";
	public const string POSSESSED_HAMMER = "possessed_hammer";
	public const string POTLUCK_LADLE = "potluck_ladle";
	public const string PRISTINE_FLETCHING = "pristine_fletching";
	public const string PROMOTIONAL_FLYER = "promotional_flyer";
	public const string PUNCTURED_BREASTPLATE = "punctured_breastplate";
	public const string RABID_BEARSKIN = "rabid_bearskin";
	public const string RELENTLESS_ORCHESTRINA = "relentless_orchestrina";
	public const string RESOLUTE_HEART = "resolute_heart";
	public const string RODENT_CACHE = "rodent_cache";
	public const string RUSTY_KEYRING = "rusty_keyring";
	public const string SHARPENED_EAGLE_TALON = "sharpened_eagle_talon";
	public const string SHATTERED_MIRROR = "shattered_mirror";
	public const string SHEET_MUSIC = "sheet_music";
	public const string SHINING_CATALYST = "shining_catalyst";
	public const string SILK_CHAIN = "silk_chain";
	public const string SILVER_CHIME = "silver_chime";
	public const string SILVER_SPOON = "silver_spoon";
	/// <summary>
	/// The letters of I_O_U are separated by underscores in the value too. It sorts before
	/// SLOBBERING_TOTEM because 'I' comes before 'O'.
	/// </summary>
	public const string SLIMY_I_O_U = "slimy_i_o_u";
	public const string SLOBBERING_TOTEM = "slobbering_totem";
	public const string SPOILED_BRAT = "spoiled_brat";
	public const string SPROUT_OF_IVY = "sprout_of_ivy";
	public const string STICKY_FINGER = "sticky_finger";
	public const string STONE_ARROWHEAD = "stone_arrowhead";
	public const string SWOLLEN_TICK = "swollen_tick";
	public const string THIEFS_MARK = "thiefs_mark";
	public const string THIRD_CARD_MONTE = "third_card_monte";
	public const string THREE_LEAF_CLOVER = "three_leaf_clover";
	public const string THRESHING_BLADE = "threshing_blade";
	/// <summary>
	/// THRICE_BAKED_BEANS and TWICE_BAKED_BEANS sit far apart because of alphabetical order, so to
	/// find both, search by the shared _baked_beans suffix.
	/// </summary>
	public const string THRICE_BAKED_BEANS = "thrice_baked_beans";
	public const string THUNDERING_GONG = "thundering_gong";
	public const string TICKING_TREAT = "ticking_treat";
	public const string TIGHT_BREECHES = "tight_breeches";
	public const string TINCTURE_OF_BEAST_BILE = "tincture_of_beast_bile";
	public const string TORTURED_HEART = "tortured_heart";
	public const string TOY_PIANO = "toy_piano";
	public const string TREASURE_MAP = "treasure_map";
	public const string TRESS_OF_SILKEN_HAIR = "tress_of_silken_hair";
	public const string TWICE_BAKED_BEANS = "twice_baked_beans";
	public const string TWO_HEADED_COIN = "two_headed_coin";
	public const string VALUED_CUSTOMER_CARD = "valued_customer_card";
	public const string VELVET_PURSE = "velvet_purse";
	public const string VIAL_OF_BLUE_BLOOD = "vial_of_blue_blood";
	public const string VICIOUS_BARB = "vicious_barb";
	public const string WARTHOG_UNDERBELLY = "warthog_underbelly";
	public const string WASP_NEST = "wasp_nest";
	public const string WEAK_LINK = "weak_link";
	public const string WHIPPING_TOY = "whipping_toy";
	public const string WINGED_SHOE = "winged_shoe";
	public const string WINSOME_HEART = "winsome_heart";
	public const string WITHERED_SAPLING = "withered_sapling";
	public const string WOLF_FANG = "wolf_fang";
	public const string WOOL_SLIPPERS = "wool_slippers";
	public const string WORN_SHOVEL = "worn_shovel";
}
