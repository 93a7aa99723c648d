function onLoad()
    bubble.AddDialog("start", "Bring me crystals and I will forge your weapons anew.", "")
end

-- The game runs this after each dialog page the player continues past.
function onDialogFinished(id)
end
