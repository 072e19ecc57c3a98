using System;

namespace CyreRex.Items.Actives
{
    public class HallowedItemShoopDaWhoop : PlayerItem
    {
        /// <summary>
        /// Registers nothing yet: the item's prefab, texts and laser come with the items work.
        /// </summary>
        public static void InitializeItemPrefabToDatabase()
        {
            Console.WriteLine("HallowedItemShoopDaWhoop.InitializeItemPrefabToDatabase(): Not registered yet.");
        }
    }
}
