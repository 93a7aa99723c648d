function onLoad()
    progress.name = "A Point of Interest"
    progress.desc = "A point of interest can appear on each run."
    progress.price = 10
    progress.currency = "insight"
end

function onBuy()
end
