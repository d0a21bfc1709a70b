/*
 * Gives a ghost's CAD-layer renderers their own material copies, then pulses their transparency,
 * and optionally their emission, each frame from a shared animation curve. Initialise must run
 * first: it fetches the curve and prepares the renderers, and Update reads both the curve and the
 * GhostVisuals it was given. Colors change only while that GhostVisuals reports its visuals as
 * enabled, but the curve time keeps advancing regardless.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.Utility;
using XR.ProductStructure;
using XR.General;

namespace Tallafen.Guides.Ghosts
{
    public class GhostMatHandler : MonoBehaviour
    {
        /// <summary>
        /// Scales how fast curve time advances: at 0.2, five seconds of real time move one unit
        /// along the curve.
        /// </summary>
        public float PULSE_SPEED = 0.2f;
        
        private float _updateTime = 0;
        private float _currentPulseValue;
        private bool _useGlowPulse;

        private Dictionary<Renderer, Material> _materialsDict = new Dictionary<Renderer, Material>();
        private Color _emissionColor = new Color(0, 1, 1) * 1.5f;
        private const float ALPHA_MIN = 0.01f;        
        private const float ALPHA_MAX = 0.15f;
        private const float EMISSION_MIN = 1;
        /// <summary>
        /// EMISSION_MIN is larger than EMISSION_MAX, so emission dims as the pulse value rises
        /// while alpha increases.
        /// </summary>
        private const float EMISSION_MAX = 0.3f;

        private GhostVisuals _ghostVisuals;
        private AnimationCurve _pulseCurve;


        public void Initialise(GhostVisuals visuals, bool useGlowPulse)
        {
            _ghostVisuals = visuals;
            _pulseCurve = BaseGlobalMaterialsManager.Instance.PulseCurve;
            _useGlowPulse = useGlowPulse;

            PrepareRenderers();
        }


        private void PrepareRenderers()
        {
            // Includes inactive children, but only renderers on the CADModel layer are changed.
            Renderer[] allChildRenderers = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in allChildRenderers)
            {
                if (r.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    Material[] newMats = r.materials;
                    for (int i = 0; i < newMats.Length; i++)
                    {
                        Material newMat = new Material(newMats[i]);
                        if (_useGlowPulse)
                        {
                            // Turns the copy into an alpha-blended transparent material with the
                            // matching render queue, brightens its color by 1.5 and enables
                            // emission, so the pulse can drive both alpha and glow.
                            newMat.SetFloat("_Mode", 3); // Transparent
                            newMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                            newMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                            newMat.renderQueue = 3000;

                            newMat.SetColor("_Color", newMat.GetColor("_Color") * 1.5f );
                        
                            newMat.EnableKeyword("_EMISSION");
                        }
                        
                        newMats[i] = newMat;
                    }

                    // Keyed by renderer; all of its copies are reached through sharedMaterials.
                    if (newMats.Length > 0)
                        _materialsDict.Add(r, newMats[0]);
                    // The renderer's materials array is handed out as a copy, so the edited array
                    // must be assigned back. UpdateGIMaterials then refreshes global illumination
                    // for the new materials.
                    r.materials = newMats;
                    r.UpdateGIMaterials();
                }
            }
        }


        private void Update()
        {
            // At 60 fps each frame adds about 0.0167 × 0.2 ≈ 0.0033 to the curve time.
            _updateTime += Time.deltaTime * PULSE_SPEED;
            _currentPulseValue = _pulseCurve.Evaluate(_updateTime);

            if (_ghostVisuals.VisualsEnabled)
            {
                foreach (KeyValuePair<Renderer, Material> kvp in _materialsDict)
                {
                    // Iterates sharedMaterials, which are the copies assigned in PrepareRenderers,
                    // so every material on the renderer is updated and not only the one stored as
                    // the value.
                    foreach (Material mat in kvp.Key.sharedMaterials)
                    {
                        Color clr = mat.GetColor("_Color");
                        mat.SetColor("_Color", new Color(clr.r, clr.g, clr.b, GetAlphaValueForPulse()));

                        if (_useGlowPulse)
                        {
                            Color emissionColor = new Color(_emissionColor.r, _emissionColor.g, _emissionColor.b) * GetEmissionValueForPulse();
                            mat.SetColor("_EmissionColor", emissionColor);
                        }
                    }
                }
            }
        }


        private float GetAlphaValueForPulse()
        {
            // Lerp clamps the curve value to the 0–1 range; a value of 0.5 gives an alpha of 0.08.
            return Mathf.Lerp(ALPHA_MIN, ALPHA_MAX, _currentPulseValue);
        }

        private float GetEmissionValueForPulse()
        {
            // A pulse value of 0 gives 1, 1 gives 0.3 and 0.5 gives 0.65; at 0.65 the (0, 1.5,
            // 1.5) emission color becomes (0, 0.975, 0.975).
            return Mathf.Lerp(EMISSION_MIN, EMISSION_MAX, _currentPulseValue);
        }

    }
}
