/*
 * One wall style of the storage room: a complete wall set of a dungeon template. RoomBuilder
 * collects them in InitStyles and picks the wall pieces from the chosen one.
 */
using Tableflip;

namespace GarreRel.FatePermanentStorage
{
    internal sealed class WallStyle
    {
        public TemplateData Template;
        /// <summary>Index into Template.wallSets.</summary>
        public int Set;
        /// <summary>Which of a wall type's candidate prefabs is used, modulo their count; always 0 today.</summary>
        public int Variant;
        /// <summary>Shown in the log, the mod menu and the wall layout's style key.</summary>
        public string Name;
    }
}
