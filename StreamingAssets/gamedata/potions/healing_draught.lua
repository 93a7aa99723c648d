function onLoad()
    potion.name = "Healing Draught"
    potion.desc = "Mends wounds for a short while."
    potion.weight = 10
    potion.price = 10
    potion.spawnsIn = { "chest", "shop" }
    potion.effectTime = 5
    potion.color = col(0.9, 0.2, 0.2, 1)
    potion.affectsEnemies = false
    potion.supportedInMultiplayer = true
end

function canSpawnPotion()
    return true
end

function onPotionBreak(itemPotion, effectInstance, isStateAuthority)
end

function onPotionRunOut(effectInstance)
end

-- While the draught works on the player (broken within its reach), it mends one health every global tick.
function onGlobalTick()
    if potion.GetTimesPlayerAffected() > 0 then
        player.Heal(1)
    end
end
