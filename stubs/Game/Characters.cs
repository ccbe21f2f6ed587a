// Stand-in for the game (Tableflip): characters, the player, monsters and interactables; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Tableflip
{
    public class Character : MonoBehaviour
    {
        public string CharacterName;

        /// <summary>Warps the character (its NavMeshAgent is a child and moves with it).</summary>
        public void SetPositionProper(Vector3 position)
        {
            transform.position = position;
        }
    }

    /// <summary>
    /// The local player. Its Update runs every frame and keeps the main camera above and behind it.
    /// </summary>
    public class Player : Character
    {
        public static readonly Vector3 CameraOffset = new Vector3(0f, 12f, -8f);

        public static Player PlayerChar;

        public List<Item> inventory = new List<Item>();
        internal readonly List<Character> pets = new List<Character>();
        internal Camera followCamera;

        private void Awake()
        {
            PlayerChar = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (followCamera != null)
                followCamera.transform.position = transform.position + CameraOffset;
        }

        public bool RemoveItemFromInventory(Item item, RemoveItemReason reason, bool notify)
        {
            return inventory.Remove(item);
        }

        public void TeleportToPosition(Vector3 position)
        {
            SetPositionProper(position);
        }

        public int GetPetCount()
        {
            return pets.Count;
        }

        public Character GetPet(int index)
        {
            return index >= 0 && index < pets.Count ? pets[index] : null;
        }
    }

    public class Monster : Character
    {
        public MonsterData data;
        public bool loadedAsDead;

        public bool IsMimic()
        {
            return data != null && data.family == Family.Mimic;
        }

        /// <summary>The monster dies; its body stays where it fell.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die()
        {
        }
    }

    /// <summary>
    /// Something the player can use. GameStandIn.Use picks, among those within InteractRange,
    /// the highest InteractionPriority and then the nearest.
    /// </summary>
    public class InteractableSceneObject : MonoBehaviour
    {
        public float InteractRange = 2f;
        public int InteractionPriority;
        public string InteractableName;

        public virtual void Interact(Character interactor = null)
        {
        }
    }
}
