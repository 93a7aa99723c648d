/*
 * Defines progress identifiers as compile-time string constants, each value the lowercase form of
 * its constant name. Because const values are built into every caller's code, changing a value
 * means rebuilding every assembly that uses it. Any comparison against previously produced strings
 * also stops matching. The constants fall into loose named groups: gem variants, bolts, shells,
 * charges and blade parts.
 */
using UnityEngine;

public class Progresses 
{
    /// <summary>
    /// Up to WILLFUL_HEARTS the constants are in alphabetical order by name. ANOTHER_ comes before
    /// A_POINT because 'N' sorts ahead of the underscore.
    /// </summary>
    public const string ANOTHER_INTERESTING_POINT		    = "another_interesting_point";
    public const string A_POINT_OF_INTEREST		    	    = "a_point_of_interest";
    public const string A_WALK_IN_THE_PARK		    	    = "a_walk_in_the_park";
    public const string BUSINESS_SENSELESS		    	    = "business_senseless";
    public const string CARTO_GRAPHIX		    	        = "carto_graphix";
    public const string DEVILISH_DEALS		    	        = "devilish_deals";
    public const string DILEMMATIC_PEDESTALS		    	= "dilemmatic_pedestals";
    public const string EXOTIC_DELICACIES		    	    = "exotic_delicacies";
    public const string GOURMET_SELECTIONS		    	    = "gourmet_selections";
    public const string HIDDEN_PASSAGES		    	        = "hidden_passages";
    public const string HONEYPOT		    	            = "honeypot";
    /// <summary>
    /// The value is spelled exactly "introspecd", and any lookup must use that exact string.
    /// </summary>
    public const string INTROSPECD		    	            = "introspecd";
    public const string I_HAVE_A_SYSTEM		    	        = "i_have_a_system";
    public const string JACKPOT_JUNCTION		    	    = "jackpot_junction";
    public const string LAST_MEAL		    	            = "last_meal";
    public const string MAGNETIC_AESTHETIC		    	    = "magnetic_aesthetic";
    public const string MARVELLOUS_MARKS		    	    = "marvellous_marks";
    public const string ORBS_GALORE		    	            = "orbs_galore";
    public const string RELIC_HUNTER		    	        = "relic_hunter";
    /// <summary>
    /// "shiney" keeps this spelling in both the name and the value.
    /// </summary>
    public const string SHINEY_SLIMEY		    	        = "shiney_slimey";
    public const string SMORGASBORD		    	            = "smorgasbord";
    public const string SUPER_SIZE_ME		    	        = "super_size_me";
    public const string THE_BOSS_STASH		    	        = "the_boss_stash";
    public const string WILLFUL_HEARTS		    	        = "willful_hearts";
    /// <summary>
    /// The four enchanted gem ids run alphabetically by gem: emerald, garnet, ruby, sapphire.
    /// </summary>
    public const string ENCHANTED_EMERALD		    	    = "enchanted_emerald";
    public const string ENCHANTED_GARNET	    	        = "enchanted_garnet";
    public const string ENCHANTED_RUBY		    	        = "enchanted_ruby";
    public const string ENCHANTED_SAPPHIRE		    	    = "enchanted_sapphire";
	/// <summary>
	/// The five imbued gem ids are alphabetical among themselves, and the set of gems differs from
	/// the enchanted set above.
	/// </summary>
	public const string IMBUED_EMERALD = "imbued_emerald";
	public const string IMBUED_PEARL = "imbued_pearl";
	public const string IMBUED_RUBY = "imbued_ruby";
	public const string IMBUED_SAPPHIRE = "imbued_sapphire";
	public const string IMBUED_TOPAZ = "imbued_topaz";
	/// <summary>
	/// From here to the end the constants are no longer in name order, so to find one, search by
	/// name rather than by alphabetical position.
	/// </summary>
	public const string BOOMERANG_BOLT = "boomerang_bolt";
	public const string MAGNETIC_COUPLER = "magnetic_coupler";
	public const string PRESSURIZED_CAPSULE = "pressurized_capsule";
	public const string TETHERED_BOLT = "tethered_bolt";
	public const string VISCOUS_COATING = "viscous_coating";
	public const string CONCUSSIVE_PLATING = "concussive_plating";
	public const string ELONGATED_BLADE = "elongated_blade";
	public const string HEMATIC_BOLT = "hematic_bolt";
	public const string CONDENSED_LINKS = "condensed_links";
	public const string SPLICED_LINKS = "spliced_links";
	public const string TEARING_SPIKES = "tearing_spikes";
	public const string VACUOLATED_SHELL = "vacuolated_shell";
	public const string BONDING_SHELL = "bonding_shell";
	public const string GYROKINETIC_SHELL = "gyrokinetic_shell";
	public const string IMMOLATING_CHARGE = "immolating_charge";
	public const string SIPHONING_CHARGE = "siphoning_charge";
	public const string DEFT_GESTURE = "deft_gesture";
	public const string FORCEFUL_FLOURISH = "forceful_flourish";
	public const string GUTTURAL_TONES = "guttural_tones";
	public const string WORDS_OF_VENGEANCE = "words_of_vengeance";
	public const string CUTTING_WINDS = "cutting_winds";
	public const string FLAWLESS_ENUNCIATION = "flawless_enunciation";
	public const string FREEZING_WINDS = "freezing_winds";
	public const string MANA_MASTERY = "mana_mastery";
	public const string MANA_SURGE = "mana_surge";
	public const string BLOOD_RUNE = "blood_rune";
	public const string HONED_EDGE = "honed_edge";
	public const string PERFECT_BALANCE = "perfect_balance";
	public const string REINFORCED_SPINE = "reinforced_spine";
	public const string WEIGHTED_POMMEL = "weighted_pommel";
	public const string AFFINITIVE_ALLOYS = "affinitive_alloys";
	public const string DOUBLE_EDGED = "double_edged";
	public const string HEAVY_METAL = "heavy_metal";
	public const string SERRATED_EDGE = "serrated_edge";
}
