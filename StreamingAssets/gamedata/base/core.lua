-- A script of the game itself; it runs for every run, like a mod's base scripts.
function onLoad()
end

function onRunStart(isLoadedRun)
end
