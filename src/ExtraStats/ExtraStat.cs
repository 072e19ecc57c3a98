using System;
using System.Collections.Generic;

namespace CyreRex.ExtraStats
{
	public abstract class ExtraStat
	{
		/// <summary>
		/// Holds a list of the types of enums that were claimed.
		/// </summary>
		private static Dictionary<Type, long> EnumsGiven = new Dictionary<Type, long>();

		/// <summary>
		/// Each enum type has its own counter. The first claim takes one past the last positive
		/// defined value; every later claim adds 1 to the previous one.
		/// </summary>
		protected static T GetNextAvailableEnum<T>() where T :  Enum
		{
			// some notes:
			// enum values can be allowed to be negative for whatever purpose!

			long current;
			if (EnumsGiven.TryGetValue(typeof(T), out current))
			{
				current++;
				EnumsGiven[typeof(T)] = current;
				return (T)Enum.ToObject(typeof(T), current);
			}

			// first claim to allocate this object. We should enumerate the range of values that exist so far.
			int maxValueSoFar = -1;  // -1 so we start at 0 as the first claimable enum
			// The cast to int[] needs an enum whose underlying type is int.
			int[] vals = (int[])Enum.GetValues(typeof(T));
			for (int i = 0; i < vals.Length; i++)
			{
				if (vals[i] > 0)
				{
					maxValueSoFar = vals[i];
				}
			}
			maxValueSoFar++;
			EnumsGiven[typeof(T)] = maxValueSoFar;


			return (T)Enum.ToObject(typeof(T), maxValueSoFar);
		}
	}
}
