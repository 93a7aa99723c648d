/// <summary>
/// Identifies the VR hardware setup; the values are explicit rather than in declaration order, and
/// UNDEFINED is -1.
/// </summary>
public enum SystemConfiguration
{
    UNDEFINED = -1,
    VALVE_INDEX = 0,
    OCULUS_RIFT = 1,
    OCULUS_QUEST = 2,
    OCULUS_QUEST_2 = 3,
    OCULUS_QUEST_3 = 6,
    WINDOWS_MIXED_REALITY = 4,
    HTC_VIVE = 5,
    PSVR2 = 7
}
