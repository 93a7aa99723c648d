-- A relic; the file name is its id.
function onLoad()
    pickup.name = "Vitality Charm"
    pickup.desc = "A small charm that hums with life."
    pickup.tier = 1
    pickup.weight = 10
    pickup.maxAmount = 3
    pickup.price = 15
    pickup.spawnsIn = { "chest", "shop", "podest" }
    pickup.supportedInMultiplayer = true
end

function onPickup()
    pickup.RegisterItem()
    player.MaxHealth = player.MaxHealth + 2
end
