-- Read by the bosses: while it is On in hard mode they have more health and attack more often.
function onLoad()
    modifier.UniqueSaveFileId = 2
    modifier.name = "Clumsy"
    modifier.desc = "Bosses have more health and attack more often."
    modifier.modifierHint = "#"
    modifier.maxLevel = 1
    modifier.difficultyPerLevel = 1
end

function getFinalValue()
    if modifier.CurrentLevel > 0 then
        return "On"
    end
    return "Off"
end
