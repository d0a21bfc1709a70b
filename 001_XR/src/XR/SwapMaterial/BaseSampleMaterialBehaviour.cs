/*
 * Acts as a clickable material sample. SetMaterial assigns the material it shows and activates its
 * object. A click plays a tap sound and sends the view model a fresh copy of that material, so the
 * receiver's changes never reach the sample. Initialize is a one-time hook for subclasses.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

namespace XR.SwapMaterial
{
    public class BaseSampleMaterialBehaviour : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] protected Renderer _renderer;
        [SerializeField] [FormerlySerializedAs("swapMaterialsVM")] protected SwapMaterialsViewModel _swapMaterialsVM;
        
        private bool _initialized;

        public void Disable()
        {
            gameObject.SetActive(false);
        }
        
        public void OnPointerClick(PointerEventData eventData)
        {
            AudioFeedbackManager.Instance.Tap(transform.position);
            // A new Material is built from the shared one, so the selection is independent of this
            // sample's renderer.
            _swapMaterialsVM.SelectMaterial(new Material(_renderer.sharedMaterial));
        }
        
        /// <summary>
        /// May be called while the object is inactive, before Awake has run, so Initialize runs
        /// here first. The Awake triggered by activation then skips it.
        /// </summary>
        public void SetMaterial(Material material)
        {
            if (!_initialized)
            {
                Initialize();
            }
            
            _renderer.sharedMaterial = material;
            if (!gameObject.activeInHierarchy)
            {
                gameObject.SetActive(true);
            }
        }

        protected virtual void Initialize()
        {
            _initialized = true;
        }

        private void Awake()
        {
            if (!_initialized)
            {
                Initialize();
            }
        }
    }
}
