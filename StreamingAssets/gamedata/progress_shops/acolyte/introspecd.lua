function onLoad()
    progress.name = "Introspec'd"
    progress.desc = "The stat overlay shows where each stat's value comes from."
    progress.price = 10
    progress.currency = "insight"
end

function onBuy()
end
