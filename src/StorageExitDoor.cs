/*
 * The way out of the storage room, on the collider RoomBuilder puts in the south wall opening.
 * Using it leaves the room through the manager and plays the door sound.
 */
using Cleverous.VaultInventory;
using Tableflip;

namespace GarreRel.FatePermanentStorage
{
    public sealed class StorageExitDoor : InteractableSceneObject
    {
        private StorageRoomManager manager;

        /// <summary>
        /// The range is short enough that the door is out of reach from the room's spawn point, so
        /// arriving and pressing use at once does not leave again.
        /// </summary>
        public void Init(StorageRoomManager owner)
        {
            manager = owner;
            InteractableName = "Leave Storage Room";
            InteractRange = 2.0f;
            InteractionPriority = 5;
        }

        /// <summary>As at the entrance, the door sound plays after the move, where the player now stands.</summary>
        public override void Interact(Character interactor = null)
        {
            if (manager == null) return;
            manager.ExitRoom();
            if (!manager.IsInsideRoom) StorageDoorAudio.Play(manager.PlayerPosition);
        }
    }
}
