/*
 * Lists potion and orb identifiers as string constants in alphabetical order. Each value is the
 * constant name in lowercase, with underscores kept.
 */
using UnityEngine;

public class Potions 
{
    public const string CHIMING_ORB	    		= "chiming_orb";
    public const string CONTRACTING_ORB	    	= "contracting_orb";
    public const string DEMANDING_ORB	    	= "demanding_orb";
    public const string FLICKERING_ORB	    	= "flickering_orb";
    public const string GLITTERING_ORB	    	= "glittering_orb";
    public const string LETHAL_ORB	    	    = "lethal_orb";
    public const string MAGMA_ORB	    	    = "magma_orb";
    public const string MERCHANTS_RECALL_ORB	= "merchants_recall_orb";
    public const string NOXIOUS_ORB	    	    = "noxious_orb";
    /// <summary>
    /// This id begins with orb_ while the other orbs end in _orb, so a suffix test on "_orb" would
    /// miss it.
    /// </summary>
    public const string ORB_OF_OBLITERATION	    = "orb_of_obliteration";
    public const string POTION_OF_FOCUS	    	= "potion_of_focus";
    public const string POTION_OF_FURY	    	= "potion_of_fury";
    public const string POTION_OF_PROTECTION	= "potion_of_protection";
    public const string UNSTABLE_ORB	    	= "unstable_orb";
}
