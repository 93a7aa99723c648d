/*
 * Lists run modifier ids as string constants. Each value is the lowercase constant name, and the
 * modifier_ prefix appears in both the name and the value.
 */
using UnityEngine;

public class RunModifiers 
{
    public const string MODIFIER_BLEEDING	    = "modifier_bleeding";
    public const string MODIFIER_CLUMSY	    	= "modifier_clumsy";
    public const string MODIFIER_DISORIENTED	= "modifier_disoriented";
    public const string MODIFIER_FEEBLE	    	= "modifier_feeble";
    public const string MODIFIER_FEVERISH	    = "modifier_feverish";
    public const string MODIFIER_ODIOUS	    	= "modifier_odious";
    public const string MODIFIER_PERFUMED	    = "modifier_perfumed";
    public const string MODIFIER_QUEASY	    	= "modifier_queasy";
}
