/*
 * The storage room entrance in a town. It sits on the entrance body, the object with the only
 * active collider, and is initialised before the body is activated. Using it enters the room, with
 * the entrance's planned return spot as the way back, and plays the door sound.
 */
using Cleverous.VaultInventory;
using Tableflip;

namespace GarreRel.FatePermanentStorage
{
    public sealed class StorageRoomDoor : InteractableSceneObject
    {
        private StorageRoomManager manager;

        public void Init(StorageRoomManager owner)
        {
            manager = owner;
            InteractableName = "Storage Room";
            InteractRange = 3.0f;
            InteractionPriority = 5;
        }

        /// <summary>
        /// EntranceReturnPosition is read at use time, since CreateVillageDoor sets it only after the
        /// entrance is built. The door sound follows the move and plays where the player now stands:
        /// building the room caches the themed door's sound on the first entry, and the listener
        /// has left the entrance by then.
        /// </summary>
        public override void Interact(Character interactor = null)
        {
            if (manager == null) return;
            manager.EnterRoom(manager.EntranceReturnPosition, true);
            if (manager.IsInsideRoom) StorageDoorAudio.Play(manager.PlayerPosition);
        }
    }
}
