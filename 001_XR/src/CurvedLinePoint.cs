/*
 * Marks one control point of a curved line. In the editor it draws a sphere gizmo at its own
 * position, using the hidden size and color fields. While the point is selected it calls Update on
 * the CurvedLineRenderer of its parent, so moving the point redraws the line live.
 */
using UnityEngine;

public class CurvedLinePoint : MonoBehaviour
{
    #region GIZMOS
    //Gizmo Settings
    [HideInInspector]
    public bool showGizmo = true;
    [HideInInspector]
    public float gizmoSize = 0.1f;
    [HideInInspector]
    public Color gizmoColor = new Color(1, 0, 0, 0.5f);



    //Draw Gizmos
    void OnDrawGizmos()
    {
        if (showGizmo)
        {
            Gizmos.color = gizmoColor;
            Gizmos.DrawSphere(this.transform.position, gizmoSize);
        }
    }

    /// <summary>
    /// Unity calls this on each editor repaint while the object is selected; a parent without a
    /// CurvedLineRenderer is skipped.
    /// </summary>
    void OnDrawGizmosSelected()
    {
        //for live editing
        CurvedLineRenderer cl = this.transform.parent.GetComponent<CurvedLineRenderer>();
        if (cl != null)
        {
            cl.Update();
        }
    }
    #endregion
}
