/*
 * Static pass-through that reads and writes session parameters held by BaseMultiUserGlobalData.
 * The lobby stores them here before the MultiUser scene loads, and code there reads them back.
 */
using System;
using XR.MultiUserClient;
using XRServer;

public static class MultiUserGlobalData
{
    public static string SessionName => BaseMultiUserGlobalData.SessionName;
    public static int Port => BaseMultiUserGlobalData.Port;
    public static AvatarData AvatarData => BaseMultiUserGlobalData.AvatarData;
    public static Guid ModelId => BaseMultiUserGlobalData.ModelId;
    public static string Experience => BaseMultiUserGlobalData.Experience;

    public static void SetData(string sessionName, int port, AvatarData avatarData, Guid modelId, string experience)
    {
        BaseMultiUserGlobalData.SetData(sessionName, port, avatarData, modelId, experience);
    }
}
