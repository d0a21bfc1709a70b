/*
 * Unity component that reloads the signed-in user's roles at Start and on every TVP connection
 * change, then rebuilds the UserRoleManager singleton with them. A failure, a signed-out state or
 * an empty role list yields null roles, which grant no permissions. An error starting with
 * "(NotFound)" instead grants "Admin". The event subscription is removed in OnDestroy.
 */
using XR.External;
using UnityEngine;

namespace XR.UserRoles
{
     public class UserRoleTVPHandler : MonoBehaviour
     {
          /// <summary>
          /// If two refreshes overlap, the one that finishes last sets the manager instance.
          /// </summary>
          private async void RefreshUserRoles()
          {
               string[] roles = null;

               try
               {
                    if (WebClientManager.Instance != null && WebClientManager.Instance.IsSignedIn == true)
                    {
                         var result = await WebClientManager.Instance.GetUserRolesAsync();
                         var userRoles = result.Item1;
                         var errorString = result.Item2;
                         // Item1 holds the roles and Item2 the error text; an empty error means
                         // success.
                         if (string.IsNullOrEmpty(errorString) == true)
                         {
                              if (userRoles != null && userRoles.Role.Length > 0)
                              {
                                   roles = new string[userRoles.Role.Length];
                                   for (int i = 0; i < userRoles.Role.Length; i++)
                                   {
                                        roles[i] = userRoles.Role[i].Name;
                                   }
                              }
                         }
                         else if (errorString.StartsWith("(NotFound)") == true)
                         {
                              // A not-found response is treated as the "Admin" role.
                              roles = new string[] { "Admin" };
                         }
                    }
               }
               catch (System.Exception exception)
               {
                    Debug.LogWarning("Failed to obtain user roles: " + exception.Message);
               }

               // Reached after exceptions too, so the manager is always replaced, possibly with
               // null roles.
               UserRoleManager.CreateInstance(roles);
          }

          private void Start()
          {
               ApplicationManager.Instance.TVPConnectionChanged += RefreshUserRoles;

               RefreshUserRoles();
          }

          private void OnDestroy()
          {
               ApplicationManager.Instance.TVPConnectionChanged -= RefreshUserRoles;
          }
     }
}
