/*
 * Combinable bit flags, one per body slot; All sets every defined slot.
 */
using System;

[Flags]
public enum CullTargetSlots {
    None = 0,
    Head = 1 << 0,
    Hat = 1 << 1,
    Hair = 1 << 2,
    Beard = 1 << 3,
    Torso = 1 << 4,
    Cape = 1 << 5,

    All = Head | Hat | Hair | Beard | Torso | Cape
}
