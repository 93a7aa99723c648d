-- A weapon part: found on a podest, never rolled as a relic; each one found is saved.
function onLoad()
    pickup.name = "Crossbow Part"
    pickup.desc = "A part of a weapon yet to be built."
    pickup.tier = 1
    pickup.weight = 0
    pickup.maxAmount = saveKeys.MAXIMUM_CROSSBOW_PARTS
    pickup.spawnsIn = { }
    pickup.supportedInMultiplayer = true
end

function onPickup()
    game.SaveInt(saveKeys.CROSSBOW_PARTS_PICKUP_COUNT, game.LoadInt(saveKeys.CROSSBOW_PARTS_PICKUP_COUNT, 0) + 1)
end
