/*
 * Acts as a factory for the client-side components that networked objects request by interface
 * type, adding each component to the owner's GameObject. It also maps each networked action type
 * to the behaviour type that handles it. Subclasses supply the pointer through GetPointerBehaviour
 * and can override the other creation methods. The model and pointer behaviours are registered
 * with BaseNetworkClientMain and marked as hosting when the local client is the presenter at the
 * moment of creation.
 */
namespace XR.MultiUserClient
{
    using External;
    using General;
    using Unity.Netcode;
    using UnityEngine;
    using XRServer;

    public abstract class BaseClientManager : MonoBehaviour, IClientServer
    {
        [Header("Synchronised CAD Model")]
        [SerializeField]
        protected Transform modelContainer;

        [Header("Pointer")]
        [SerializeField]
        private GameObject localPointerPrefab;

        public bool IsVerbose => PreferenceManager.Instance.IsVerboseDebug;

        /// <summary>
        /// Types are matched by exact equality with T. Requesting a concrete class or any other
        /// interface falls through to the warning and returns default(T), which is null for
        /// reference types.
        /// </summary>
        public virtual T CreateBehaviour<T>(NetworkBehaviour owner)
        {
            // sub-types must come before base types!
            System.Type type = typeof(T);
            if (type != null)
            {
                if (type == typeof(IUserBehaviour))
                {
                    return (T)CreateUserBehaviour(owner);
                }
                else if (type == typeof(ICADModel))
                {
                    return (T)(object)CreateModelBehaviour(owner);
                }
                else if (type == typeof(IPointerBehaviour))
                {
                    return (T)CreatePointerBehaviour(owner);
                }
                else if (type == typeof(INetworkedActionManager))
                {
                    // The two components are added and linked before either one is initialised,
                    // then the action manager is initialised ahead of the controllers.
                    var networkedActionMgr = owner.gameObject.AddComponent<NetworkedActionManager>();
                    var networkedMomentsMgr = owner.gameObject.AddComponent<ClientNetworkedBehaviour>();
                    networkedMomentsMgr.LinkManager(networkedActionMgr);
                    networkedActionMgr.Initialise();
                    networkedMomentsMgr.InitializeControllers();
                    return (T)(object)networkedActionMgr;
                }
            }

            Debug.LogWarning($"ClientManager.CreateBehaviour Using default type for {typeof(T)}");
            return default(T);
        }

        /// <summary>
        /// Returns null for any action type without a mapping, including values added to the enum
        /// later.
        /// </summary>
        public System.Type GetNetworkBehaviour (NetworkedActionType actionType)
        {
            switch (actionType)
            {
                case NetworkedActionType.Layout:
                    return typeof(ProductionLayout.NetworkedLayoutBehaviour);
                case NetworkedActionType.Snapshot:
                    return typeof(NetworkedSnapshotsBehaviour);
                case NetworkedActionType.Animation:
                    return typeof(NetworkedAnimationBehaviour);
                case NetworkedActionType.Measurement:
                    return typeof(NetworkedMeasurementsBehaviour);
                case NetworkedActionType.HideShow:
                    return typeof(NetworkedHideShowBehaviour);
                case NetworkedActionType.Manipulation:
                    return typeof(NetworkedManipulationBehaviour);
                case NetworkedActionType.SwapMaterial:
                    return typeof(NetworkedSwapMaterialBehaviour);
                case NetworkedActionType.ProductStructure:
                    return typeof(NetworkedProductStructureBehaviour);
                case NetworkedActionType.Waypoints:
                    return typeof(NetworkedWaypointsBehaviour);
                case NetworkedActionType.SwapComponent:
                    return typeof(NetworkedSwapComponentBehaviour);
                case NetworkedActionType.Undo:
                    return typeof(NetworkedUndoBehaviour);
                default:
                    return null;
            }
        }

        protected virtual IUserBehaviour CreateUserBehaviour(NetworkBehaviour owner)
        {
            return owner.gameObject.AddComponent<ClientNetworkBehaviour>();
        }

        /// <summary>
        /// Registers the new component as the client main's model behaviour. IsHosting copies the
        /// presenter state as it is now and does not follow later changes.
        /// </summary>
        protected virtual CadModelBehaviour CreateModelBehaviour(NetworkBehaviour owner)
        {
            var cadModelBehaviour = owner.gameObject.AddComponent<CadModelBehaviour>();
            BaseNetworkClientMain.Instance.ModelBehaviour = cadModelBehaviour;
            cadModelBehaviour.IsHosting = BaseNetworkClientMain.Instance.IsPresenter;

            return cadModelBehaviour;
        }

        /// <summary>
        /// Subclasses can override this to give non-primary pointers a visible laser.
        /// </summary>
        protected virtual bool IsPointerForcedVisible => false;

        protected virtual IPointerBehaviour CreatePointerBehaviour(NetworkBehaviour owner)
        {
            PointerBehaviour pointerBehaviour = GetPointerBehaviour(owner, localPointerPrefab);

            BaseNetworkClientMain.Instance.AddPointerBehaviour(pointerBehaviour);

            pointerBehaviour.IsHosting = BaseNetworkClientMain.Instance.IsPresenter;

            var pointerNetworkBehaviour = owner as PointerNetworkBehaviour;
            // The laser state is written only while it is still NotSet, so a state already chosen
            // is never overwritten. Primary or forced pointers get a full or constrained laser
            // depending on the user preference, and all others get no laser.
            if(pointerNetworkBehaviour.CurrentLaserVisualState.Value == LaserVisualState.NotSet)
            {
                if(pointerNetworkBehaviour.IsPrimaryPointer.Value || IsPointerForcedVisible)
                {
                    pointerNetworkBehaviour.CurrentLaserVisualState.Value = PreferenceManager.Instance.ShowFullLaserPointer ? LaserVisualState.FullLaser : LaserVisualState.ConstrainedLaser;
                }
                else
                {
                    pointerNetworkBehaviour.CurrentLaserVisualState.Value = LaserVisualState.NoLaser;
                }
            }

            return pointerBehaviour;
        }

        /// <summary>
        /// Subclasses create or find the pointer component for the owner, using the serialized
        /// local prefab.
        /// </summary>
        protected abstract PointerBehaviour GetPointerBehaviour(NetworkBehaviour owner, GameObject localPointerPrefab);
    }
}
