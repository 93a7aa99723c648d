/// <summary>
/// The back-end the game signs in and connects through: Fusion alone (debug), Steam or Oculus.
/// </summary>
public enum CONNECT_TYPE
{
    FUSION_DEBUG,
    STEAM,
    OCULUS,
}
