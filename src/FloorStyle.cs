/*
 * One floor style of the storage room: a floor prefab and the template whose floor materials are
 * laid on it. A default FloorStyle (no template, no prefab) stands for "no floor styles".
 */
using Tableflip;
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    internal sealed class FloorStyle
    {
        /// <summary>Template whose floorMaterials are applied to each tile.</summary>
        public TemplateData Template;
        public GameObject Prefab;
        public string Name;
    }
}
