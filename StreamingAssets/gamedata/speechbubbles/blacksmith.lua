function onLoad()
    bubble.AddDialog("start", "Bring me crystals and I will forge your weapons anew.", "")
end
