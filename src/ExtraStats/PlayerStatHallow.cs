using System;
using System.Collections.Generic;

namespace CyreRex.ExtraStats
{
	public abstract class PlayerStatHallow : ExtraPlayerStat
	{
		/// <summary>
		/// The static initializer claims the enum and pads the controllers the first time this
		/// class is touched.
		/// </summary>
		public static PlayerStats.StatType HallowStat = GetNextAvailableEnum();

		/// <summary>
		/// We use this to add a hallow stat value to all items we want to be Hallowed.
		/// </summary>
		public static void AddHallowStatToItems()
		{
			// look up the list of items.
			List<Tuple<string, float>> items = CyreRexMain.Instance.ResourceLoader.GetTextObject<List<Tuple<string, float>>>("hallowed:HallowedItems");
			// A resource that is missing or fails to parse gives null, so no item is changed.
			if (items == null)
			{
				Console.WriteLine("PlayerStatHallow.AddHallowStatToItems(): The list of hallowed items could not be loaded! No items will be given the hallow stat!");
				return;
			}
			int successes = 0;
			// Each entry is an item name and the additive amount it grants.
			for (int i = 0; i < items.Count; i++)
			{
				// Names that don't resolve are logged and skipped, and they don't count as
				// successes.
				PickupObject po = PickupObjectDatabase.GetByName(items[i].Item1);
				if (po == null)
				{
					Console.WriteLine("PlayerStatHallow.AddHallowStatToItems(): Could not find PickupObject by name('" + items[i].Item1 + "').");
					continue;
				}

				// we can technically just do this to all item types because we know the enum of the Hallow stat and similar will always alias to a single number.
				// however, we may want to do it differently for QOL in the future.
				if (po is Gun)
				{
					Gun g = (Gun)po;
					var pss = g.passiveStatModifiers;
					Array.Resize(ref pss, pss.Length + 1);
					StatModifier nmod = StatModifier.Create(HallowStat, StatModifier.ModifyMethod.ADDITIVE, items[i].Item2);
					// The modifier is flagged ignoredForSaveData, so it is left out of save data
					// and is only re-added by running this again.
					nmod.ignoredForSaveData = true;
					pss[pss.Length - 1] = nmod;
					g.passiveStatModifiers = pss;
				}
				else if (po is PassiveItem)
				{
					PassiveItem pi = (PassiveItem)po;
					var pss = pi.passiveStatModifiers;
					Array.Resize(ref pss, pss.Length + 1);
					StatModifier nmod = StatModifier.Create(HallowStat, StatModifier.ModifyMethod.ADDITIVE, items[i].Item2);
					nmod.ignoredForSaveData = true;
					pss[pss.Length - 1] = nmod;
					pi.passiveStatModifiers = pss;
				}
				else if (po is PlayerItem)
				{
					PlayerItem pi = (PlayerItem)po;
					var pss = pi.passiveStatModifiers;
					Array.Resize(ref pss, pss.Length + 1);
					StatModifier nmod = StatModifier.Create(HallowStat, StatModifier.ModifyMethod.ADDITIVE, items[i].Item2);
					nmod.ignoredForSaveData = true;
					pss[pss.Length - 1] = nmod;
					pi.passiveStatModifiers = pss;
				}
				else
				{
					// Here i is the list index, not the item name.
					Console.WriteLine($"Unknown type {i}: {po.GetType()} {po}");
					continue;
				}
				successes++;

				Console.WriteLine("PlayerStatHallow.AddHallowStatToItems(): Added stat to item: '" + items[i].Item1 + "'");
			}

			Console.WriteLine($"PlayerStatHallow.AddHallowStatToItems(): Added stat to {successes} items.");
		}
	}
}
