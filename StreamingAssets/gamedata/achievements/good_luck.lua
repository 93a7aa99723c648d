-- "good_luck" starts as available without a saved status.
function onLoad()
    achievement.name = "Good Luck"
    achievement.desc = "Start your first run."
    achievement.category = "general"
    achievement.unlocksItem = "coins:10"
    achievement.isMainQuest = true
end

function GetProgressInfo()
    return 0, 1
end

function onRunStart(isLoadedRun)
    achievement.Unlock()
end
