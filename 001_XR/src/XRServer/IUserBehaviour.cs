using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// What UserNetworkBehaviour hands its work to: on a client the behaviour that shows the user
    /// (the local player or a remote avatar), on the server the one that keeps the session.
    /// </summary>
    public interface IUserBehaviour
    {
        void StartServer();
        void StartClient();
        void StartLocalPlayer();
        void RemoveFromSession();
        void SetTransform(Vector3 position, Vector3 rotation);
        /// <summary>
        /// A model and its experience are to be loaded for the whole session.
        /// </summary>
        void Load(string itemId, ExperienceType expType, string expId, bool useLayoutHeightOffset, string[] additiveExperiences);
        void SetHostState(bool isHost);
        void SetAnchorCreator(float floorHeight, Vector3 position, Vector3 rotation);
        void RequestState();
        void SetControllerTransform(Vector3 pPosition, Vector3 pRotation, Vector3 sPosition, Vector3 sRotation);
        void SetPointerTransform(bool transmit, Vector3 position, Vector3 rotation, float length);
        void CreatePointerPin(string meshName, int index, Vector3 position, Vector3 rotation, int componentInstanceID);
        void DeletePointerPin(int index);
        void HostViewRequest(ulong clientId);
        void HostViewResponse(ulong clientId, bool connectionReady, string connectionString, int width, int height);
        void LoadDocument(string documentId, long fileSize, string documentName);
        void SetDefaultCommentsPermissions(CommentsPermissions defaultPermissions);
        void SetUserCommentsPermissions(CommentsPermissions permissions);
        void NotifyCommentsChanged();
        void NotifyCommentsChanged(ulong clientID, bool commentsListingChanged);
    }
}
