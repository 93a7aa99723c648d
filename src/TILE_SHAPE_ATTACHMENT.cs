/*
 * Serializable kinds of attachment a tile shape can carry, with NONE as the zero default.
 */
using System;

[Serializable]
public enum TILE_SHAPE_ATTACHMENT
{
    NONE,
    ARROWTRAP,
    FIRETRAP,
    POTMIMIC,
    INV_TOME,
}
