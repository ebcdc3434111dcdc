using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace IxriNex.Helpers.Collection
{
	internal static class ArrayEx
	{
		/// <summary>
		/// Reinterprets the memory starting at buffer as length elements of TTo, with no bounds
		/// check; length must fit within the storage behind buffer.
		/// </summary>
		internal static ReadOnlySpan<TTo> As<TFrom, TTo>(in TFrom buffer, int length)
			=> MemoryMarshal.CreateReadOnlySpan(in Unsafe.As<TFrom, TTo>(ref Unsafe.AsRef(in buffer)), length);

		/// <summary>
		/// Returns a reference to the index-th T counted from origin, with no bounds check; index must
		/// stay within the underlying storage.
		/// </summary>
		internal static ref T At<TFrom, T>(ref TFrom origin, int index)
			=> ref Unsafe.Add(ref Unsafe.As<TFrom, T>(ref origin), index);
	}
}
