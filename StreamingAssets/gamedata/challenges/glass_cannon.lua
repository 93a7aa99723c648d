function onLoad()
    challenge.name = "Glass Cannon"
    challenge.desc = "Finish a run with a single heart."
    challenge.insightReward = 5
    challenge.crystalAward = augmentCrystalId.OvergrownGatehouse1
end

-- The challenge's run starts with a single heart (two health).
function onRunStart(isLoadedRun)
    player.MaxHealth = 2
end
