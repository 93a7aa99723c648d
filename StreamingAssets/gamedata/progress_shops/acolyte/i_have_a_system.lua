function onLoad()
    progress.name = "I Have a System"
    progress.desc = "Better odds at the slot machine."
    progress.price = 20
    progress.currency = "insight"
end

function onBuy()
end
