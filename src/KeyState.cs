/*
 * Key presses for the plugin's own keys (F10, F9 and the rotate fallback R). Like the mouse code
 * in StorageRoomManager, it asks the new Input System through reflection when the game has it and
 * otherwise the legacy Input class.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    internal static class KeyState
    {
        private static Type keyboardType;
        private static bool keyboardSearched;

        /// <summary>
        /// True on the frame the key goes down. id names the key's control on the new Input System's
        /// Keyboard (for example "f10Key"); key is the legacy KeyCode. When the Keyboard has no such
        /// control, or the new system is absent, the legacy Input.GetKeyDown answers.
        /// </summary>
        public static bool Pressed(KeyCode key, string id)
        {
            try
            {
                Type type = KeyboardType();
                PropertyInfo currentProperty = type != null ? type.GetProperty("current", BindingFlags.Public | BindingFlags.Static) : null;
                object keyboard = currentProperty != null ? currentProperty.GetValue(null) : null;
                PropertyInfo keyProperty = keyboard != null && !string.IsNullOrEmpty(id) ? keyboard.GetType().GetProperty(id) : null;
                object control = keyProperty != null ? keyProperty.GetValue(keyboard) : null;
                PropertyInfo pressedProperty = control != null ? control.GetType().GetProperty("wasPressedThisFrame") : null;
                if (pressedProperty != null) return (bool)pressedProperty.GetValue(control);
            }
            catch {}
            try { return Input.GetKeyDown(key); }
            catch { return false; }
        }

        /// <summary>
        /// The new Input System's Keyboard type, searched once over the loaded assemblies (the game
        /// loads its input assemblies at start).
        /// </summary>
        private static Type KeyboardType()
        {
            if (keyboardSearched) return keyboardType;
            keyboardSearched = true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { keyboardType = assembly.GetType("UnityEngine.InputSystem.Keyboard"); } catch { keyboardType = null; }
                if (keyboardType != null) break;
            }
            return keyboardType;
        }
    }
}
