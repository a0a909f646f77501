/*
 * Wraps an address string that the constructor checks against null through Guard before storing
 * it. The setter is private, so the value can't change afterward. HasValue tests for a non-empty
 * string, and IsCompositeAddress tests whether the string contains either of two stored
 * substrings.
 */
using DorlaTor.Misc;
using System;
using System.Runtime.CompilerServices;
using Text;

namespace Endpoints
{
	public class ServerAddress
	{
		private string value;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetValue()
		{
			return value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void SetValue(string newValue)
		{
			value = newValue;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool HasValue()
		{
			return GetValue().Length != 0;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool IsCompositeAddress()
		{
			if (!GetValue().Contains(Strings.Get(7350)))
			{
				return GetValue().Contains(Strings.Get(7372));
			}
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ServerAddress(string address)
		{
			Guard.ThrowIfNullArg(address, Strings.Get(7394));
			SetValue(address);
		}
	}
}
