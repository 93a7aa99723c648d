function onLoad()
    progress.name = "Jackpot Junction"
    progress.desc = "Slot machines appear in the dungeon."
    progress.price = 15
    progress.currency = "insight"
end

function onBuy()
end
