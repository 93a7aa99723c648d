function onLoad()
    modifier.UniqueSaveFileId = 1
    modifier.name = "Hardened Foes"
    modifier.desc = "Enemies have more health."
    modifier.modifierHint = "+#%"
    modifier.maxLevel = 3
    modifier.difficultyPerLevel = 1
end

function getFinalValue()
    return modifier.CurrentLevel * 10
end
