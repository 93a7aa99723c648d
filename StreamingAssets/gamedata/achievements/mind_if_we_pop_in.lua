-- A challenge chest's wave completes it (ChallengeChest, on the wave's last death).
function onLoad()
    achievement.name = "Mind If We Pop In"
    achievement.desc = "Survive a challenge chest's wave."
    achievement.category = "general"
end

function GetProgressInfo()
    return 0, 1
end

function DoCompletionStep()
    achievement.Unlock()
end
