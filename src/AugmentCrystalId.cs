/// <summary>
/// Where an augment crystal comes from: one id per source (floor kill milestones, props, special events).
/// None is the invalid id.
/// </summary>
public enum AugmentCrystalId
{
    None,
    OvergrownGatehouse1,
    OvergrownGatehouse2,
    InfestedDungeon1,
    InfestedDungeon2,
    NoxiousSewers1,
    NoxiousSewers2,
    ForgottenLibrary1,
    ForgottenLibrary2,
    GloamingMines1,
    GloamingMines2,
    LuminousDepths1,
    LuminousDepths2,
    Thorne1,
    HardModeArena1,
    HardModeArena2,
    HardModeArena3,
    NewGamePlusOne,
    NewGamePlusTwo,
    NewGamePlusThree,
    ChallengeChestCompleted,
    DestroyedPot,
    DestroyedGoldenPot,
    DestroyedCrate,
    KilledChestMimic,
    KilledMadMerchant,
    WonJackpot,
}
