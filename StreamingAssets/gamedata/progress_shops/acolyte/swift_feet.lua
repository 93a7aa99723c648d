-- The folder is the shop's npc id, the file name the upgrade id.
function onLoad()
    progress.name = "Swift Feet"
    progress.desc = "Move a little faster."
    progress.price = 5
    progress.currency = "insight"
end

function onBuy()
end
