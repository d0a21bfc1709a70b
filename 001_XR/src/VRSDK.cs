/// <summary>
/// Lists the VR SDK targets the code can select, numbered from zero.
/// </summary>
public enum VRSDK
{
    SteamVR,
    OculusQuest,
    Wave,
    OpenXR,
    OculusRift,
    ValveIndex
};
