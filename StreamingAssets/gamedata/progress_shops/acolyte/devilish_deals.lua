function onLoad()
    progress.name = "Devilish Deals"
    progress.desc = "Sacrifice statues appear in the dungeon."
    progress.price = 15
    progress.currency = "insight"
end

function onBuy()
end
