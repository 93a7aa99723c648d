function onLoad()
    bubble.AddDialog("start", "You freed me. My thanks, adventurer.", "")
end
