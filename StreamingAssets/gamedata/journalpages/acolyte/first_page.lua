-- The folder is the page's owner, the file name its id.
function onLoad()
    journal.journalId = 1
    journal.journalTitle = "A First Note"
    journal.journalText = "The gate was never meant to open again."
end

function onPageCollected()
end
