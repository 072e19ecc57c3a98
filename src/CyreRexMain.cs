/*
 * Acts as the mod's entry point in the ETGMod lifecycle. Init runs the one-time setup in
 * Initialize, which records the first instance in the static Instance and then loads resources,
 * builds console options and registers stats and item prefabs. Start attaches a nested
 * MonoBehaviour that forwards per-frame updates and the disable event back to that singleton.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

using UnityEngine;
using CyreRex.ExtraStats;
using CyreRex.ResourceData;
using CyreRex.Utilities;
namespace CyreRex
{
    public class CyreRexMain : ETGModule
    {
        /// <summary>
        /// Set only by the first Initialize call, so static callers always reach the first
        /// instance.
        /// </summary>
        public static CyreRexMain Instance = null;
        public ConsoleOptions ConsoleOptions;
        public ResourceLoader ResourceLoader;
        public System.Random Rand;
        public CyreRexMain()
        {
            Console.WriteLine("CyreRex()");
            Console.WriteLine("Compiled with DEBUG");
        }

        public override void Init()
        {
            Console.WriteLine("CyreRex.Init()");
            Initialize();
        }

        public override void Start()
        {
            Console.WriteLine("CyreRex.Start()");
            // The forwarding component sits on the framework's main GameObject, so its Update and
            // OnDisable drive FrameUpdate and GameClosed.
            ETGModMainBehaviour.Instance .gameObject.AddComponent<CyreRexMainBehavior>();

            // Looks up one pickup by name; if found, its id, names and quality are logged before
            // its quality becomes EXCLUDED, otherwise nothing happens.
            PickupObject o = PickupObjectDatabase.GetByName("gshbd");
            if (o != null) { Console.WriteLine(String.Format("Making item EXCLUDED quality: {0}={1}={2} quality={3}", o.PickupObjectId, o.name, o.DisplayName, o.quality)); o.quality = PickupObject.ItemQuality.EXCLUDED; }
            
        }

        public override void Exit()
        {
            Console.WriteLine("CyreRex.Exit()");
        }
        private void FrameUpdate() {}

        private void GameClosed()
        {
            Console.WriteLine("CyreRexMain.GameClosed(): The game is closing down!");
        }

        protected void Initialize()
        {
            // A second call finds Instance already set and does nothing.
            if (Instance == null)
            {
                Instance = this;
                Rand = new System.Random();
                ResourceLoader = new ResourceLoader();
                ResourceLoader.LoadAllAutoloadResourcesFromAssembly(Assembly.GetExecutingAssembly(), "hallowed");
                ResourceLoader.LoadAllAutoloadResourcesFromPath(ResourceLoader.FullPathAutoprocess, "hallowed");
                ConsoleOptions = new ConsoleOptions();
                PlayerStatHallow.AddHallowStatToItems();
                // Reads the private _LockedNamespaces set from the game's item collection by
                // reflection and drops the "gungeon" entry before the two item prefab
                // registrations below.
                ReflectionHelpers.ReflectGetField<HashSet<String>>(Gungeon.Game.Items.GetType(), "_LockedNamespaces", Gungeon.Game.Items).Remove("gungeon");
                Items.Actives.HallowedItemD100.InitializeItemPrefabToDatabase();
                Items.Actives.HallowedItemShoopDaWhoop.InitializeItemPrefabToDatabase();
            }
        }


        private class CyreRexMainBehavior : MonoBehaviour
        {
            /// <summary>
            /// Both handlers check Instance, so nothing is forwarded if Initialize never ran.
            /// </summary>
            public void Update() { if (CyreRexMain.Instance != null) CyreRexMain.Instance.FrameUpdate(); }

            public void OnDisable() { if (CyreRexMain.Instance != null) CyreRexMain.Instance.GameClosed(); }
        }
    }
}
