/*
 * Temporarily detaches every handler from an Action into an array, then reattaches them in their
 * original order, so RemoveDelegates must run before AddDelegates.
 */
using System;

namespace XR.Utility
{
     internal static class ActionExtensions
     {
          public static void RemoveDelegates(ref Action controllerAction,
               out Delegate[] delegates)
          {
               delegates = controllerAction.GetInvocationList();
               foreach (var del in delegates)
               {
                    controllerAction -= (Action)del;
               }
          }

          public static void AddDelegates(ref Action controllerAction,
               ref Delegate[] delegates)
          {
               foreach (var del in delegates)
               {
                    controllerAction += (Action)del;
               }
               // Clearing the caller's array means a repeated AddDelegates call cannot add the
               // same handlers twice.
               delegates = null;
          }
     }
}
