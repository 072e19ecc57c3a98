/*
 * Keeps a Chest Teleporter's stored chests when its state is copied from another item. The hook
 * wraps the non-public ChestTeleporterItem.CopyStateFrom, and the original runs first. Then, if
 * the source item is also a ChestTeleporterItem, the target's private chest list is emptied and
 * refilled with the source's entries, both lists being read by reflection. Enabling installs the
 * hook and disabling disposes it, and console lines trace each call.
 */
using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;
using System.Reflection;
using CyreRex.Utilities;
using UnityEngine;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class FixChestTeleporterLoseChestsOnDrop : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "fix-chest-teleporter-lose-chests-on-drop";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Fixes the Chest Teleporter item so that dropping the item doesn't lose chests.";
        }

        public override string GetHelpOptionDescription()
        {
            return "When the player drops the Chest Teleporter, any previously stored chests are lost. This is because there is no code in place to ensure that the " +
                "data is saved when the item is dropped. There used to be a similar problem with the Estus Flask item (Knight's Flask), but that was added in a previous " +
                "game patch. As such, looking at that item and attempting to duplicate the 'fix' should be possible. When enabled, the Chest Teleporter will attempt to " +
                "save stored chests. In practice, this just means that the chest data is copied when the item is dropped, so it is not lost forever.\n" +
                "Possible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            Hook_ChestTeleporterItem_CopyStateFrom = new Hook(
                typeof(ChestTeleporterItem).GetMethod(
                    "CopyStateFrom",
                    BindingFlags.NonPublic | BindingFlags.Instance),
                typeof(FixChestTeleporterLoseChestsOnDrop).GetMethod(
                    "HookCall_ChestTeleporterItem_CopyStateFrom",
                    BindingFlags.Instance | BindingFlags.NonPublic),
                this);
        }

        protected override void DisableInternal()
        {
            if (Hook_ChestTeleporterItem_CopyStateFrom != null)
            {
                Hook_ChestTeleporterItem_CopyStateFrom.Dispose();
                Hook_ChestTeleporterItem_CopyStateFrom = null;
            }
        }

        private void HookCall_ChestTeleporterItem_CopyStateFrom(Action<ChestTeleporterItem, PlayerItem> orig, ChestTeleporterItem self, PlayerItem other)
        {
            Console.WriteLine("FixChestTeleporterLoseChestsOnDrop: CopyStateFrom() replacement method is being used!");
            Console.WriteLine(String.Format("Type of old item: <{0}>, type of new item: <{1}>", other.GetType(), self.GetType()));
            // The original copy runs before the chest list is touched, so for that list only,
            // whatever the original set is then replaced.
            orig.Invoke(self, other);
            // Other PlayerItem kinds are not ChestTeleporterItems, so reading the chest field from
            // them is skipped.
            if (!(other is ChestTeleporterItem))
            {
                Console.WriteLine("This isn't actually a <ChestTeleporterItem> item, so we won't do anything!");
            }
            else
            {
                Console.WriteLine("Old item is a <ChestTeleporterItem> type! Attempting to copy stored chest data.");

                List<CachedChestData> m_oldItemChestos = ReflectionHelpers.ReflectGetField<List<CachedChestData>>(typeof(ChestTeleporterItem), "m_chestos", other);
                List<CachedChestData> m_newItemChestos = ReflectionHelpers.ReflectGetField<List<CachedChestData>>(typeof(ChestTeleporterItem), "m_chestos", self);
                // Clearing first makes the target's list match the source exactly: a target
                // holding 1 entry and a source holding 2 ends with those 2 entries, not 3. The
                // target keeps its own list object, and only its contents change.
                m_newItemChestos.Clear();
                m_newItemChestos.AddRange(m_oldItemChestos);
            }
        }

        /// <summary>
        /// Null whenever the option is disabled.
        /// </summary>
        private Hook Hook_ChestTeleporterItem_CopyStateFrom = null;
    }
}
