function onLoad()
    bubble.AddDialog("start", "Coins you carry can reach the Grand Library through me. Hold out your hand and press the trigger.", "")
end

-- The game runs this after each dialog page the player continues past: from then on the glass takes donations.
function onDialogFinished(id)
    game.SaveBool(saveKeys.TALKED_TO_SCRYING_GLASS, true)
end
