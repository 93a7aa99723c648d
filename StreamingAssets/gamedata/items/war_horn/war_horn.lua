-- An activatable relic: it takes the active slot and is used once charged.
function onLoad()
    pickup.name = "War Horn"
    pickup.desc = "Its call steadies the heart."
    pickup.tier = 1
    pickup.weight = 10
    pickup.maxAmount = 1
    pickup.price = 20
    pickup.amountUses = 3
    pickup.spawnsIn = { "podest" }
    pickup.supportedInMultiplayer = true
end

function onPickup()
    pickup.RegisterUsable()
end

function onPickupActivate()
    player.Health = player.MaxHealth
end
