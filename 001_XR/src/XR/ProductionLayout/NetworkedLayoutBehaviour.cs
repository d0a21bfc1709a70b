/*
 * Extends the networked layout with point-cloud and Cintoo-project actions. Outgoing calls pack
 * their arguments into the generic bool, int, string and Vector3 arrays of a server RPC.
 * PerformAnyAction and PerformIntStringAction unpack the same positions and pass them to
 * _actionHandler. Any other action id is handed to the base class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XRServer;

namespace XR.ProductionLayout
{
    public class NetworkedLayoutBehaviour : BaseNetworkedLayoutBehaviour, ILayoutActionListener
    {
        public override void PerformAnyAction(int modelRef, int actionId, bool[] bools, int[] ints, string[] strings, Vector3[] vector3s)
        {
            switch ((XRServer.LayoutAction)actionId)
            {
                case XRServer.LayoutAction.AddPointCloud:
                    if (_actionHandler != null)
                    {
                        // Reads the layout built by PointCloudAdd: the ints hold the instance id
                        // and then the sampling step, and strings[0] holds the Guid text. new Guid
                        // throws if that text is not a valid Guid.
                        int id = ints[0];
                        Guid guid = new Guid(strings[0]);
                        int readOneInEveryX = ints[1];
                        _actionHandler.PointCloudAdd(id, guid, (uint)readOneInEveryX);
                    }
                    break;
                case XRServer.LayoutAction.RemovePointCloud:       
                    if (_actionHandler != null)
                    {
                        int id = ints[0];
                        _actionHandler.PointCloudRemove(id);
                    }
                    break;
                default:
                    base.PerformAnyAction(modelRef, actionId, bools, ints, strings, vector3s);
                    break;
            }
        }

        public override void PerformIntStringAction(int modelRef, int actionId, int value, string text)
        {
            // The int value is ignored for this action; only the text is passed on.
            if (actionId == (int)XRServer.LayoutAction.CintooComponent)
            {
                _actionHandler.SetCintooProject(text);
            }
            else
            {
                base.PerformIntStringAction(modelRef, actionId, value, text);
            }
        }

        public void PointCloudAdd(int instanceId, System.Guid id, uint readOneInEveryX)
        {
            // Nothing is sent unless a manager exists and it is running as a client.
            if (!(_networkedBehaviourManager == null) && _networkedBehaviourManager.isClient)
            {
                // The uint sampling step is sent as an int and cast back to uint when it is
                // received.
                _networkedBehaviourManager.AnyActionServerRpc((int)XRServer.LayoutActionType.ProductionAction, 0, (int)XRServer.LayoutAction.AddPointCloud, new bool[0] { }, new int[2]
                {
                    instanceId,
                    (int)readOneInEveryX
                }, new string[1] { id.ToString() }.ToNGOArray(), new Vector3[0] { });

            }
        }

        public void PointCloudRemove(int instanceId)
        {
            if (!(_networkedBehaviourManager == null) && _networkedBehaviourManager.isClient)
            {
                _networkedBehaviourManager.AnyActionServerRpc((int)XRServer.LayoutActionType.ProductionAction, 0, (int)XRServer.LayoutAction.RemovePointCloud, new bool[0] { }, new int[1]
                {
                    instanceId
                }, new string[0] { }.ToNGOArray(), new Vector3[0] { });
            }
        }

        public void OpenCintooProject(string cintooProjectID)
        {
            _networkedBehaviourManager.IntStringActionServerRpc((int)XRServer.LayoutActionType.ProductionAction, 0, (int)XRServer.LayoutAction.CintooComponent, 0, cintooProjectID);
        }

        public void CloseCintooProject()
        {
            // Closing sends the same action as opening, with empty text in place of a project id.
            _networkedBehaviourManager.IntStringActionServerRpc((int)XRServer.LayoutActionType.ProductionAction, 0, (int)XRServer.LayoutAction.CintooComponent, 0, string.Empty);
        }

        protected override IEnumerator LoadState(byte[] state)
        {
            // Navigation meshes are refreshed only after the base state load has finished.
            yield return StartCoroutine(base.LoadState(state));

            if (NavigationManager.Instance != null)
                NavigationManager.Instance.RefreshMeshes();
        }
    }
}
