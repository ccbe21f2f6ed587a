// Stand-in for the game (Tableflip): the singleton base and the game database FateDB; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Tableflip
{
    /// <summary>
    /// One live instance per type, set in Awake. A subclass that needs its own Awake overrides
    /// this one and calls base.Awake().
    /// </summary>
    public class SingletonBehaviour<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T instance;

        public static T Instance
        {
            get { return instance; }
        }

        public static bool InstanceExists()
        {
            return instance != null;
        }

        protected virtual void Awake()
        {
            instance = this as T;
        }
    }

    /// <summary>
    /// The game database. GameContent.Populate fills the public fields and hands the item table
    /// over with SetAllItems; AllItems is a list cached from allItems and rebuilt whenever
    /// allItemsGameVersionIndex no longer matches the current game version.
    /// </summary>
    public class FateDB : SingletonBehaviour<FateDB>
    {
        private const int GameVersionIndex = 1;

        [Serializable]
        public class TravelingMerchantsPerRealm
        {
            public GameObject merchantPrefab;
        }

        private ItemData[] allItems = new ItemData[0];
        private int allItemsGameVersionIndex;
        private List<ItemData> allItemsList;

        public Sprite[] spriteStash;
        public GameObject[] itemPrefabs;
        public MonsterData[] allMonsters;
        public TemplateData[] allTemplates;
        public GameObject[] containerPrefabs;
        public GameObject portalPrefab;
        public GameObject partyMemberPrefab;
        public TravelingMerchantsPerRealm[] merchantPrefabs;

        public List<ItemData> AllItems
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (allItemsList == null || allItemsGameVersionIndex != GameVersionIndex)
                {
                    allItemsList = new List<ItemData>(allItems ?? new ItemData[0]);
                    allItemsGameVersionIndex = GameVersionIndex;
                }
                return allItemsList;
            }
        }

        internal void SetAllItems(ItemData[] items)
        {
            allItems = items;
            allItemsGameVersionIndex = -1;
        }
    }
}
