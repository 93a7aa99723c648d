-- The blacksmith's shop completes it when the anvil is repaired (ProgressShopBeastBlood.RepairAnvilForCoins); it gates the augment crystals.
function onLoad()
    achievement.name = "The Blacksmith's Anvil"
    achievement.desc = "Repair the blacksmith's anvil."
    achievement.category = "general"
end

function GetProgressInfo()
    return 0, 1
end
