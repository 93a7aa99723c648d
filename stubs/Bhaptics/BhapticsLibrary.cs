// Stand-in for the bHaptics SDK2 (Bhaptics.SDK2): no haptic device or bHaptics player is connected, so playing an
// event does nothing and returns the SDK's "not played" request id (-1).
namespace Bhaptics.SDK2
{
    public static class BhapticsLibrary
    {
        public static int Play(string eventId, int startMillis = 0, float intensity = 1f, float duration = 1f, float angleX = 0f, float offsetY = 0f) => -1;

        public static int PlayAngle(string eventId, float angleX, float offsetY = 0f) => -1;
    }
}
