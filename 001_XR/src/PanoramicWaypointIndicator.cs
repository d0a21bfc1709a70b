using Solrelia.Minimap;
using XR.Waypoints;
using UnityEngine;

/// <summary>
/// This class deals with the visualisation and behaviour of panoramic point-based waypoints
/// </summary>
public class PanoramicWaypointIndicator : WaypointIndicator
{
    /// <summary>
    /// This is a reference to the panoramic point behaviour or script 
    /// created by the import system
    /// </summary>
    public PanoramicPointBehaviour PanoramicPointBehaviour;

    /// <summary>
    /// Gets the MinimapElement component - checks for null
    /// prior to executing
    /// </summary>
    private void Initialise()
    {
        //Check if we've already done this
        if (_hasInitialised)
            return;

        //Get the minimap element component
        _minimapElement = GetComponent<MinimapElement>();

        //Set this flag to true
        _hasInitialised = true;
    }

    /// <summary>
    /// This method visualises data about this waypoint
    /// </summary>
    /// <param name="panoramicPointBehaviour">Behaviour script containing go-specific data</param>
    /// <param name="updatePosition">Do we need to update our position in space</param>
    public void UpdateVisuals(PanoramicPointBehaviour panoramicPointBehaviour, bool updatePosition = true)
    {
        // Ensures _minimapElement has been looked up before use below. Repeat calls return at
        // once.
        Initialise();
        PanoramicPointBehaviour = panoramicPointBehaviour;

        //Update position
        if (updatePosition)
        {
            // Skipped when updatePosition is false, keeping the current local position.
            transform.localPosition = _waypointDefinition.WaypointPosition;
        }

        //Update rotation
        transform.rotation = Quaternion.Euler(new Vector3(0,_waypointDefinition.ViewRotation,0));

        //Update label visuals
        if (Label != null)
        {
            // Label is optional.
            Label.SetLabel(_waypointDefinition);
        }

        //Update minimap visuals and behaviour
        if (_minimapElement != null)
        {
            // The minimap element may be absent, in which case no tooltip or selection action is
            // set.
            _minimapElement.SetElementTooltip("Panoramic Waypoint", _waypointDefinition.Name);
            _minimapElement.SetOnSelectedAction(() =>
            {
                // Captures this call's argument rather than the field, so selection opens the
                // point passed here.
                PanoramicManager.Instance.DisplayPanoramicContent(panoramicPointBehaviour);
            });
        }

        //Update the indicator type
        UpdateIndicatorType();
    }

    /// <summary>
    /// This method sets the underlying definition of this waypoint
    /// </summary>
    /// <param name="waypoint">New data to be applied to this go</param>
    public override void SetWaypointDefinition(Waypoint waypoint)
    {
        //Check that we're passing in the right data type
        if (!(waypoint is PanoramicWaypoint))
        {
            // A plain Waypoint lacks LinkedPanoImage, so the indicator is left unchanged.
            Debug.LogError("In PanoramicWaypointIndicator SetWaypointDefinition, normal Waypoint was passed as argument.");
            return;
        }

        //Set the waypoint definition and store a reference to us within it
        _waypointDefinition = waypoint;
        // The definition must be set before UpdateVisuals, which reads it for position, rotation,
        // label and tooltip.
        waypoint.LinkedIndicator = this;

        //Update the visuals
        UpdateVisuals((waypoint as PanoramicWaypoint).LinkedPanoImage);

        //Enable the object
        gameObject.SetActive(true);
    }
}
