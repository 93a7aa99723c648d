-- An augment of the sword and knife's sword: the blacksmith lists it for the combo's primary slots (the folder's npc id).
function onLoad()
    progress.name = "Honed Edge"
    progress.desc = "The sword deals 1 more damage."
    progress.price = 5
    progress.currency = "beastblood"
end

function onBuy()
end

-- Registered when a run starts with the augment in a slot; a loaded run keeps the damage its save holds.
function onRunStart(isLoadedRun)
    if not isLoadedRun then
        player.PrimaryDamage.RegisterAddend("honed_edge", 1)
    end
end
