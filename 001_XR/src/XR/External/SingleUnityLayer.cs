using UnityEngine;

namespace XR.External
{
    /// <summary>
    /// Serialisable wrapper for a single Unity layer index, with a matching one-bit mask.
    /// </summary>
    [System.Serializable]
    public class SingleUnityLayer
    {
        [SerializeField] private int m_LayerIndex;

        public int LayerIndex
        {
            get { return m_LayerIndex; }
        } //this is what you want when using something like: gameObject.layer = mLayer.LayerIndex;

        public void Set(int _layerIndex)
        {
            // Indices outside 1..31 are ignored and the previous value is kept, so layer 0 can
            // never be set here.
            if (_layerIndex > 0 && _layerIndex < 32)
            {
                m_LayerIndex = _layerIndex;
            }
        }

        public int Mask
        {
            // For example layer 8 gives mask 1 << 8 = 256.
            get { return 1 << m_LayerIndex; }
        } //this is what you want when using something like this: mGetClosestLayerMask = mLayer.Mask;
    }
}
