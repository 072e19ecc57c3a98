/*
 * Registers new player stat types beyond the game's built-in ones and makes sure every
 * PlayerController has a base-value slot for each of them. GetNextAvailableEnum claims a fresh
 * StatType value and pads and recalculates the controllers already loaded. It then records the
 * stat's default in a shared dictionary, and a hook installed once pads controllers created later
 * from that dictionary. The read helpers query stat values and treat an index past a controller's
 * list as missing rather than failing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyreRex.ExtraStats
{
	/// <summary>
	/// Provides a way to add a new stat to the game.
	/// </summary>
	public abstract class ExtraPlayerStat : ExtraStat
	{
		/// <summary>
		/// Returns a StatType value that no earlier call has claimed; baseValue becomes that stat's
		/// starting value on every controller.
		/// </summary>
		public static PlayerStats.StatType GetNextAvailableEnum(float baseValue=0)
		{
			PlayerStats.StatType t = GetNextAvailableEnum<PlayerStats.StatType>();
			AddStatToAllPlayerControllers(t, baseValue);

			// Recorded after existing controllers are padded; OnNewPlayerController replays every
			// entry here for controllers created afterward.
			ExtraStatDefaultValues.Add(t, baseValue);

			return t;
		}

		private static Dictionary<PlayerStats.StatType, float> ExtraStatDefaultValues = new Dictionary<PlayerStats.StatType, float>();

		/// <summary>
		/// Pads and recalculates every PlayerController already loaded and installs the creation
		/// hook once, so controllers spawned afterward also get every registered stat.
		/// </summary>
		private static void AddStatToAllPlayerControllers(PlayerStats.StatType stat, float baseValue)
		{
			// Uses loaded objects, including inactive ones, not only those active in the scene.
			PlayerController[] pcs = Resources.FindObjectsOfTypeAll<PlayerController>();

			Console.WriteLine($"ExtraPlayerStat.AddStatToAllPlayerControllers(): Adding stat '{stat}' to any found PlayerControllers.");
			for (int i = 0; i < pcs.Length; i++)
			{
				AddStatToPlayerController(pcs[i], stat, baseValue);
				// Recalculating lets the computed stat values pick up the newly padded base entry.
				if (pcs[i] != null) pcs[i].stats.RecalculateStats(pcs[i]);
			}

			// The flag stops the hook from being added again on later registrations.
			if (!NewPlayerControllerHookActive)
			{
				Console.WriteLine("ExtraPlayerStat.AddStatToAllPlayerControllers(): Adding global hook.");
				NewPlayerControllerHookActive = true;
				ETGMod.Objects.AddHook<PlayerController>(OnNewPlayerController);
			}
		}

		private static void OnNewPlayerController(Component c)
		{
			if (c is not PlayerController)
			{
				return;
			}
			PlayerController pc = (PlayerController)c;
			foreach (KeyValuePair<PlayerStats.StatType, float> x in ExtraStatDefaultValues)
			{
				PlayerStats.StatType stat = x.Key;
				float baseValue = x.Value;
				AddStatToPlayerController(pc, stat, baseValue);
			}
			// Recalculates once, after all registered stats have been padded in.
			pc.stats.RecalculateStats(pc);
		}

		private static bool NewPlayerControllerHookActive;

		private static void AddStatToPlayerController(PlayerController pc, PlayerStats.StatType stat, float baseValue)
		{
			if (pc == null) return;
			Console.WriteLine($"ExtraPlayerStat.AddStatToPlayerController(): Adding stat '{stat}' to PlayerController: {pc.GetInstanceID()}={pc}={pc.name}");
			// Fills any gap below the new index with 0, then places baseValue at the stat's own
			// index. Example: Count 3 and stat 5 give 0 at indices 3 and 4 and baseValue at 5,
			// ending with Count 6. If the list already reaches that index, the existing value is
			// left unchanged.
			while (pc.stats.BaseStatValues.Count < (int)stat)
			{
				pc.stats.BaseStatValues.Add(0);
			}
			while (pc.stats.BaseStatValues.Count <= (int)stat)
			{
				pc.stats.BaseStatValues.Add(baseValue);
			}
		}

		/// <summary>
		/// Gets the stat value for a specific player. This can be overridden by item modifications!
		/// </summary>
		public static float GetStatPlayer(PlayerController pc, PlayerStats.StatType stat)
		{
			float ret;
			try
			{
				ret = pc.stats.GetStatValue(stat);
			}
			catch (ArgumentOutOfRangeException e)
			{
				Console.WriteLine($"ExtraPlayerStat.GetStatPlayer(): Can't get stat '{stat}' on Px {pc.name}, probably need to add to base stats and recalculate somewhere! {e}");
				// A stat index not yet padded into this controller reads as 0 instead of throwing.
				ret = 0;
			}
			return ret;
		}

		/// <summary>
		/// A simple helper method to grab the total of a particular stat from both players' items, if both are present.
		/// </summary>
		public static float GetStatPlayers(PlayerStats.StatType stat, StatModifier.ModifyMethod modifyMethod=StatModifier.ModifyMethod.ADDITIVE)
		{
			// Starts from the identity of the chosen method: 0 for additive, 1 otherwise. Example:
			// multiplicative with P1 at 1.5 and P2 at 2 returns 3. An absent player or missing
			// stat leaves the running value untouched.
			float ammount = modifyMethod == StatModifier.ModifyMethod.ADDITIVE ? 0 : 1;

			if (GameManager.Instance.PrimaryPlayer
					&& GameManager.Instance.PrimaryPlayer.stats != null)
			{
				try
				{
					if (modifyMethod == StatModifier.ModifyMethod.ADDITIVE)
                    {
						ammount += GameManager.Instance.PrimaryPlayer.stats.GetStatValue(stat);
					} else
					{
						ammount *= GameManager.Instance.PrimaryPlayer.stats.GetStatValue(stat);
					}
				}
				catch (ArgumentOutOfRangeException e)
				{
					Console.WriteLine($"ExtraPlayerStat.GetStatPlayers(): Can't get stat '{stat}' on P1, probably need to add to base stats and recalculate somewhere! {e}");
				}
			}

			if (GameManager.Instance.SecondaryPlayer
					&& GameManager.Instance.SecondaryPlayer.stats != null)
			{
				try
				{
					if (modifyMethod == StatModifier.ModifyMethod.ADDITIVE)
					{
						ammount += GameManager.Instance.SecondaryPlayer.stats.GetStatValue(stat);
					}
					else
					{
						ammount *= GameManager.Instance.SecondaryPlayer.stats.GetStatValue(stat);
					}
				}
				catch (ArgumentOutOfRangeException e)
				{
					Console.WriteLine($"ExtraPlayerStat.GetStatPlayers(): Can't get stat '{stat}' on P2, probably need to add to base stats and recalculate somewhere! {e}");
				}
			}

			return ammount;
		}
	}
}
