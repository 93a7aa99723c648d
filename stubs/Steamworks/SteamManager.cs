// Stand-in for Steamworks.NET's sample SteamManager script (global namespace): SteamAPI.Init fails when the Steam
// client is not running, as on this host, so the manager is never initialized.
public class SteamManager : UnityEngine.MonoBehaviour
{
    public static bool Initialized => false;
}
