-- A point of interest; its room is the .room file of the same name beside it.
function onLoad()
    poi.name = "Mossy Shrine"
    poi.desc = "A shrine overgrown with moss. Finding it mends your wounds."
    poi.probability = 1
    poi.spawnAtDeepness = -1
    poi.replaceType = "deadend"
    poi.correspondingFloor = dungeonFloor.OVERGROWN_GATEHOUSE
end

function onFound(firstTime)
    player.Heal(player.MaxHealth)
end
