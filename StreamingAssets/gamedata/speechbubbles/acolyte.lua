function onLoad()
    bubble.AddDialog("start", "Welcome back, wanderer.", "ask")
    bubble.AddChoice("ask", "Tell me about the dungeon.", "dungeon")
    bubble.AddChoice("ask", "Farewell.", "")
    bubble.AddDialog("dungeon", "Its halls shift with every descent.", "")
end

-- The game runs this after each dialog page the player continues past.
function onDialogFinished(id)
end
