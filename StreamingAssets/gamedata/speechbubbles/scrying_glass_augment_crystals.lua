function onLoad()
    bubble.AddDialog("start", "The anvil sings again, and this crystal answers. Take it to the blacksmith.", "")
end

-- The game runs this after each dialog page the player continues past: the story is told, the crystal may be taken.
function onDialogFinished(id)
    game.SaveBool(saveKeys.SCRYING_GLASS_FIRST_AUGMENT_CRYSTAL_STORY, true)
end
