-- Unlocked when the blacksmith's augment shop is first used; gates the augment crystals.
function onLoad()
    achievement.name = "The Blacksmith's Anvil"
    achievement.desc = "Buy your first augment slot."
    achievement.category = "general"
end

function GetProgressInfo()
    return 0, 1
end
