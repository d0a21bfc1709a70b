using System.Collections;
using System.Collections.Generic;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.InputSystem;

namespace XR.ProductionLayout
{
    /// <summary>
    /// A component that several grab behaviours can hold at once. It refreshes navigation meshes
    /// after every transform change.
    /// </summary>
    public class ComponentInstance : BaseComponentInstance
    {      
        /// <summary>
        /// One entry for each grab behaviour currently holding this component.
        /// </summary>
        public List<GrabBehaviour> ActiveGrabBehaviours = new List<GrabBehaviour>();

        /// <summary>
        /// Whether this component has a direct grab behaviour holding it or not.
        /// </summary>
        public bool HasActiveGrabs
        {
            get
            {   
                return ActiveGrabBehaviours.Count > 0;
            }
        }

        /// <summary>
        /// Sets the component instance as either tracking the attached transform or not,
        /// only if the component instance is not already directly attached to a GrabBehaviour.
        ///
        /// This is used for interactions such as using the desktop pointer to drag a component.
        /// </summary>
        /// <param name="isTracking"></param>
        /// <param name="grabBehaviour"> Called from a grab behaviour - which we ignore </param>
        public void SetTracking(bool isTracking, GrabBehaviour grabBehaviour)
        {
            // When one grab releases while another still holds the component, tracking is not
            // stopped, so the remaining grab keeps control.
            if (grabBehaviour != null && GetOtherActiveGrabBehaviour(grabBehaviour) != null && !isTracking)
                return;
            
            SetTracking(isTracking);
        }
        
        /// <summary>
        /// Returns the first holder other than the requester. Returns null when the requester is
        /// the only holder or nothing holds it.
        /// </summary>
        public GrabBehaviour GetOtherActiveGrabBehaviour(GrabBehaviour requester)
        {
            foreach (var activeGrabBehaviour in ActiveGrabBehaviours)
            {
                if (activeGrabBehaviour != requester)
                    return activeGrabBehaviour;
            }

            return null;
        }

        protected override IEnumerator AnimateTransform()
        {
            yield return StartCoroutine(base.AnimateTransform());
            // Runs after the base animation finishes. Inside a scenery assembly the assembly's
            // meshes are modified, otherwise only this component's.
            var sceneryAssembly = GetComponentInParent<SceneryAssembly>();

            if(sceneryAssembly != null)
            {
                if(NavigationManager.Instance != null)
                    NavigationManager.Instance.ModifyMeshes(sceneryAssembly.transform, transform);
            }
            else
            {
                if(NavigationManager.Instance != null)
                    NavigationManager.Instance.ModifyMeshes(transform, transform);
            }

        }

        protected override void SetTransformNoAnimate()
        {
            // Call base function
            base.SetTransformNoAnimate();

            // Same mesh update as in AnimateTransform, but applied at once.
            var sceneryAssembly = GetComponentInParent<SceneryAssembly>();

            if(sceneryAssembly != null)
            {
                if(NavigationManager.Instance != null)
                    NavigationManager.Instance.ModifyMeshes(sceneryAssembly.transform, transform);
            }
            else
            {
                if(NavigationManager.Instance != null)
                    NavigationManager.Instance.ModifyMeshes(transform, transform);
            }
               
        }
    }
}
