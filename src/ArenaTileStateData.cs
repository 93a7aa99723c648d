/*
 * Serializable snapshot of an arena tile grid: its size, minimum corner, a signature, and arrays
 * of shapes, rules, ceiling heights and attachments.
 */
using System;

[Serializable]
public class ArenaTileStateData
{
    public int width;
    public int height;
    public int minX;
    public int minY;
    public string signature;
    public ArenaUniversalTile.TILE_SHAPE[] shapes;
    public string[] rules;
    public int[] ceilingHeights;
    public TILE_SHAPE_ATTACHMENT[] attachments;
}
