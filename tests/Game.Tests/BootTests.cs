/*
 * Boots the game once and checks the singleton handler, the network handler, that there is a
 * single player with the handler's controller, the filled on-disk data lists and the main menu.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class BootTests
{
    [Fact]
    public void StartupLoadsEveryKindOfDataAndSpawnsTheLocalPlayer()
    {
        var gh = GameBoot.Boot();

        Assert.Same(gh, GameHandler.INSTANCE);
        Assert.True(gh.networkHandler.initialized);
        var player = Assert.Single(gh.GetAllPlayers());
        Assert.Same(gh.playerController, player.playerController);
        Assert.NotEmpty(gh.itemInterpreter.pickupsOnDisk);
        Assert.NotEmpty(gh.potionInterpreter.potionsOnDisk);
        Assert.NotEmpty(gh.achievementInterpreter.achievementsOnDisk);
        Assert.NotEmpty(gh.weaponComboInterpreter.weaponCombosOnDisk);
        Assert.NotNull(gh.mainMenu);
    }
}
