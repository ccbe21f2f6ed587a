/*
 * Tells the chest placement code when a UI owns the pointer, so a click or key meant for a menu,
 * a dialog button or an inventory screen does not also place, cancel or end reposition mode.
 */
using System;
using UnityEngine.EventSystems;

namespace GarreRel.FatePermanentStorage
{
    internal static class InputBlocker
    {
        /// <summary>
        /// True while the pointer is over a UI element of the current EventSystem, as on the frame
        /// the player clicks the Keeper's "Place chest" button; false in normal play.
        /// </summary>
        public static bool Blocked
        {
            get
            {
                try
                {
                    EventSystem current = EventSystem.current;
                    return current != null && current.IsPointerOverGameObject();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
