using System;

namespace CyreRex
{
	/// <summary>
	/// Setting autohandle_extended_tuples to true makes items that are themselves tuples count as
	/// part of the outer tuple.
	/// </summary>
	public interface ITuple
	{
		/// <summary>
		/// Return the number of items in this tuple.
		/// This count does not depend on the presence of Extended Tuples (items who's type is a tuple themselves)
		/// </summary>
		int Count(bool autohandle_extended_tuples = true);

		/// <summary>
		/// Return the type of the item at the given index.
		/// </summary>
		Type ItemType(int item, bool autohandle_extended_tuples = true);

		/// <summary>
		/// Return an array of the type contained by each index of the tuple.
		/// </summary>
		Type[] ItemTypes(bool autohandle_extended_tuples = true);

		/// <summary>
		/// Get the item at the given index.
		/// </summary>
		object GetItem(int item, bool autohandle_extended_tuples = true);

		/// <summary>
		/// Set the item at the given index.
		/// </summary>
		void SetItem(int item, object obj, bool autohandle_extended_tuples = true);


		/// <summary>
		/// This reports whether any item is itself a tuple.
		/// </summary>
		bool HasExtendedTuple();


		ITuple Clone();
	}
}
