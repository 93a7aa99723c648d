/// <summary>
/// Interaction states of an item beyond BaseInteract's STATE_* values (BaseInteract.NetworkedCurrentState is a
/// byte). Items reach them as StateID and as WorldSpaceInteract.StateID.
/// </summary>
public class StateID
{
    public const byte raised_for_other = 5;
    public const byte raised_for_other_interact = 6;
    public const byte trying_to_exit_ground = 7;
}

public static class WorldSpaceInteract
{
    public class StateID : global::StateID { }
}
