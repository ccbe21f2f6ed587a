/*
 * Marks the room's stash proxy. The stash prefixes in PermanentStoragePlugin skip the game's own
 * save and init logic on a Stash that carries this component.
 */
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    public sealed class StorageStashProxy : MonoBehaviour
    {
    }
}
