/*
 * Combinable bit flags, one per home-base UI section; All sets bits 0 through 6, and None is zero.
 */
using System;

[Flags]
public enum HomeBaseUIFlags
{
    None = 0,
    Quests = 1 << 0,
    Compendium = 1 << 1,
    ProgressShop = 1 << 2,
    BeastBlood = 1 << 3,
    Challenges = 1 << 4,
    Statistics = 1 << 5,
    Journals = 1 << 6,
    All = Quests | Compendium | ProgressShop | BeastBlood | Challenges | Statistics | Journals,
}
