using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// Handler class for the button that is present in each row in the Remote User Management panel.
/// </summary>
[RequireComponent(typeof(Button))]
public class RemoteUserManagementButton : RemoteUserManagementSelectable
{
}
