/*
 * Plain holder that pairs an interface name with an enabled flag; both properties store and return
 * their fields with no checks or change notification.
 */
using System.Runtime.CompilerServices;

namespace DorlaTor.Misc
{
	public class Ipv6State
	{
		private string dn;

		private bool dq;

		public string InterfaceName
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return dn;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				dn = value;
			}
		}

		public bool Enabled
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return dq;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				dq = value;
			}
		}
	}
}
