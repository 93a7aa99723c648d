using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Preparation panel of a regular dungeon run: optional seed and hard mode (with the run modifiers
/// set on the panel once unlocked).
/// </summary>
public class UIPrepareRun : UIPrepareBase
{
    [Header("Regular Run")]
    public TMP_InputField inputCustomSeed;
    public Toggle toggleHardMode;

    public override void Spawned()
    {
        base.Spawned();
        GI.EnsureGameHandlerInitialized(() =>
        {
            if (toggleHardMode) toggleHardMode.interactable = GI.playerLiving.IsHardModeUnlocked();
        });
    }

    protected override bool IsHardMode() => toggleHardMode && toggleHardMode.isOn && GI.playerLiving.IsHardModeUnlocked();

    protected override string GetCustomSeed() => inputCustomSeed ? inputCustomSeed.text : null;

    protected override DUNGEON_FLOOR GetStartFloor() => GetStartFloorWithDebugOptions(DUNGEON_FLOOR.OVERGROWN_GATEHOUSE);
}
