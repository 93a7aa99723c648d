/// <summary>
/// Preparation panel of an arena run: no seed, no hard mode, always the arena floor.
/// </summary>
public class UIPrepareArena : UIPrepareBase
{
    protected override bool SupportsRunModifiers() => false;

    protected override DUNGEON_FLOOR GetStartFloor() => DUNGEON_FLOOR.ARENA;
}
