/*
 * A static holder for session parameters. SetData writes all five values together and is the only
 * writer, because every setter is private. Any code can read the values afterwards.
 */
namespace XR.MultiUserClient
{
    using XRServer;

    public static class BaseMultiUserGlobalData
    {
        public static string SessionName { get; private set; }
        public static int Port { get; private set; }
        public static AvatarData AvatarData { get; private set; }
        public static System.Guid ModelId { get; private set; }
        public static string Experience { get; private set; }

        public static void SetData(string sessionName, int port, AvatarData avatarData, System.Guid modelId, string experience)
        {
            SessionName = sessionName;
            Port = port;
            AvatarData = avatarData;
            ModelId = modelId;
            Experience = experience;
        }
    }
}
