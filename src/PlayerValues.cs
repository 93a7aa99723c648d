/*
 * Holds the string keys for player stats and resources as compile-time constants. Callers
 * therefore share one spelling, and the values are built into every caller's code, so a changed
 * value needs each caller rebuilt.
 */
using UnityEngine;

public class PlayerValues 
{
    /// <summary>
    /// The primary and secondary constants have weapon-specific values (sword, knife), so code that
    /// matches on the string must use those words.
    /// </summary>
    public const string PRIMARY_DAMAGE	    		= "swordDamage";
    public const string SECONDARY_DAMAGE	    	= "knifeDamage";
    public const string PRIMARY_CRIT_CHANCE	    	= "swordCritChance";
    public const string SECONDARY_CRIT_CHANCE	    = "knifeCritChance";
    public const string CRIT_DAMAGE	    	        = "critDamage";
    public const string LUCK	    	            = "luck";
    public const string EVASION	    	            = "evasionChance";
    public const string DISCOUNT	    	        = "shopDiscount";
    public const string MOVESPEED                   = "moveSpeed";
    public const string MORTALITY                   = "mortality";
    public const string CURRENT_CASH                = "currentCash";
    public const string CURRENT_KEYS                = "currentKeys";
    /// <summary>
    /// This constant is spelled ABBERRANT_PROBABILITY, and its value names champion enemies.
    /// </summary>
    public const string ABBERRANT_PROBABILITY       = "probabilityForChampionEnemy";
    public const string MAX_HEALTH                  = "maxHealth";
    public const string HEALTH                      = "health";
    public const string ETHEREAL_HEALTH             = "etherealHealth";
    public const string PLAYER_SCALE                = "playerScale";
}
