/// <summary>
/// Holder for journal page keys, registered as a Lua type (and static) for mods, like Challenges or
/// Progresses. The pages themselves are the scripts under gamedata/journalpages/, read by
/// JournalInterpreter; no page key is referenced from the game's code.
/// </summary>
public class JournalPages
{
}
