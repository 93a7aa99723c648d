function onLoad()
    progress.name = "Magnetic Aesthetic"
    progress.desc = "Coins and keys fly to you from farther away."
    progress.price = 10
    progress.currency = "insight"
end

function onBuy()
end
