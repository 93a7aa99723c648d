function onLoad()
    progress.name = "Carto Graphix"
    progress.desc = "The minimap shows the objects of the rooms."
    progress.price = 10
    progress.currency = "insight"
end

function onBuy()
end
