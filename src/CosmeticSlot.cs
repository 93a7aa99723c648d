/// <summary>
/// The places on the player model a voxel cosmetic can occupy; head, hair, beard and hat are
/// stacked into one head mesh.
/// </summary>
public enum CosmeticSlot
{
    Head,
    Hat,
    Hair,
    Beard,
    Torso,
    Cape
}
