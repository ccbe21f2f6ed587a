// Stand-in for the "FATE Rebind" mod: not that mod; it keeps one key per registered action and answers whether that key went down this frame.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace FateRebind
{
    /// <summary>Actions by id, each bound to one key. Bindings live only as long as the game runs.</summary>
    [BepInPlugin("standin.fate.rebind", "FATE Rebind", "1.0.0")]
    public sealed class RebindPlugin : BaseUnityPlugin
    {
        /// <summary>The loaded plugin; null until the loader has added it.</summary>
        public static RebindPlugin Instance { get; private set; }

        private readonly Dictionary<string, KeyCode> keys = new Dictionary<string, KeyCode>();

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>Adds an action bound to its default key; an action already registered keeps its key.</summary>
        public void Register(string actionId, KeyCode defaultKey)
        {
            if (!keys.ContainsKey(actionId)) keys[actionId] = defaultKey;
        }

        /// <summary>True on the frame the action's key goes down (Input.GetKeyDown of the bound key).</summary>
        public bool WasPressed(string actionId)
        {
            KeyCode key;
            return keys.TryGetValue(actionId, out key) && Input.GetKeyDown(key);
        }

        /// <summary>
        /// For the host: binds an action to another key, as the player would in the rebind screen. An
        /// action not registered yet keeps this key when it registers.
        /// </summary>
        public void Rebind(string actionId, KeyCode key)
        {
            keys[actionId] = key;
        }
    }
}
