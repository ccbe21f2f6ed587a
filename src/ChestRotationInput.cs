/*
 * The chest rotation key used while placing or moving a chest. When the FATE Rebind plugin is
 * loaded, a rotate action (default R) is registered with it and its bound key is read from it;
 * otherwise R is read directly. The rebind plugin is found at run time, so it stays optional.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    internal static class ChestRotationInput
    {
        private const string RebindTypeName = "FateRebind.RebindPlugin";
        /// <summary>The action's id in FATE Rebind.</summary>
        public const string ActionId = "garrerel.fate.permanentstorage.rotatechest";

        /// <summary>The rebind plugin the action was registered with; null while there is none.</summary>
        private static UnityEngine.Object registeredWith;
        private static MethodInfo wasPressed;
        private static bool failureLogged;

        /// <summary>
        /// Registers the rotate action with FATE Rebind when it is loaded and the action is not yet
        /// registered with that instance. Never throws; without the plugin it does nothing.
        /// </summary>
        public static void EnsureRegistered()
        {
            try
            {
                UnityEngine.Object rebind = FindRebind();
                if (rebind == null || rebind == registeredWith) return;
                MethodInfo register = rebind.GetType().GetMethod("Register", new Type[] { typeof(string), typeof(KeyCode) });
                MethodInfo pressed = rebind.GetType().GetMethod("WasPressed", new Type[] { typeof(string) });
                if (register == null || pressed == null) return;
                register.Invoke(rebind, new object[] { ActionId, KeyCode.R });
                wasPressed = pressed;
                registeredWith = rebind;
                PermanentStoragePlugin.Log.LogInfo("Registered the chest rotation key (default R) with FATE Rebind.");
            }
            catch (Exception ex)
            {
                if (!failureLogged)
                {
                    failureLogged = true;
                    PermanentStoragePlugin.Log.LogWarning("Could not register the chest rotation key with FATE Rebind; R is used. " + ex.Message);
                }
            }
        }

        /// <summary>True on the frame the bound key goes down; R when FATE Rebind has no action for it.</summary>
        public static bool WasPressedThisFrame()
        {
            try
            {
                if (registeredWith != null && wasPressed != null)
                    return (bool)wasPressed.Invoke(registeredWith, new object[] { ActionId });
            }
            catch {}
            return KeyState.Pressed(KeyCode.R, "rKey");
        }

        /// <summary>The loaded FATE Rebind plugin (its static Instance), or null.</summary>
        private static UnityEngine.Object FindRebind()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type;
                try { type = assembly.GetType(RebindTypeName); } catch { type = null; }
                if (type == null) continue;
                PropertyInfo instance = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                return instance != null ? instance.GetValue(null) as UnityEngine.Object : null;
            }
            return null;
        }
    }
}
