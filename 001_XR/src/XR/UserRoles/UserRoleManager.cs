/*
 * Holds the current user's role names in a singleton that each CreateInstance call replaces.
 * Permission checks pass when any held role is in a fixed set, and creating layouts and deleting
 * experiences both use that same set. Instance is null until CreateInstance is first called.
 */
using System.Collections.Generic;

namespace XR.UserRoles
{
     public class UserRoleManager
     {
          private readonly HashSet<string> _layoutRoles = new HashSet<string> { "Admin", "CadFileUploader", "MetadataUploader", "SubAdmin", "ProgramManager" };

          private readonly string[] _roles;

          public static UserRoleManager Instance { get; private set; }

          public static void CreateInstance(string[] roles)
          {
               Instance = new UserRoleManager(roles);
          }

          private UserRoleManager(string[] roles)
          {
               _roles = roles;
          }

          public bool CanCreateLayouts => HasRole(_layoutRoles);

          public bool CanDeleteExperiences => HasRole(_layoutRoles);

          private bool HasRole(HashSet<string> requiredRoles)
          {
               // Null or empty roles grant no permission.
               if (_roles == null || _roles.Length == 0)
               {
                    return false;
               }
               else
               {
                    foreach (var role in _roles)
                    {
                         // The set uses the default string comparer, so matching is
                         // case-sensitive.
                         if (requiredRoles.Contains(role) == true)
                         {
                              return true;
                         }
                    }

                    return false;
               }
          }
     }
}
