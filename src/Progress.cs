/*
 * Allows one Progress at a time: the constructor throws if the static flag is set, and Dispose
 * clears it.
 */
using System;
using System.Runtime.CompilerServices;

namespace BelraVex.ObmeRix
{
	public sealed class Progress : IDisposable
	{
		public static volatile bool InProgress = false;

		public Progress()
		{
			if (InProgress)
				throw new ObmeRixException("Progress was already started!");
			InProgress = true;
		}

		public void Dispose()
		{
			InProgress = false;
		}
	}
}
