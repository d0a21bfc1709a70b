// Stand-in for the CurvedUI asset (CurvedUIInputModule, in the global namespace as its caller in
// Solrelia.OpenXR uses it): CurvedUI's input module for controllers and gaze. No controller or gaze pointer is
// connected, so its pointer hovers nothing: whatever it had entered gets its exit, and it is over no object.
using UnityEngine;
using UnityEngine.EventSystems;

[AddComponentMenu("CurvedUI/CurvedUIInputModule")]
public class CurvedUIInputModule : BaseInputModule
{
    public enum CUIControlMethod { MOUSE = 0, GAZE = 1, WORLD_MOUSE = 2, CUSTOM_RAY = 3, VIVE = 4, OCULUS_TOUCH = 5, STEAMVR_LEGACY = 6, UNITY_XR = 7, STEAMVR_2 = 8 }

    PointerEventData m_PointerData;

    public override bool IsPointerOverGameObject(int pointerId) => m_PointerData != null && m_PointerData.pointerEnter != null;

    public override void Process()
    {
        m_PointerData ??= new PointerEventData(eventSystem);
        HandlePointerExitAndEnter(m_PointerData, null);
    }

    public override void DeactivateModule()
    {
        base.DeactivateModule();
        if (m_PointerData != null) HandlePointerExitAndEnter(m_PointerData, null);
    }
}
