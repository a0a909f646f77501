/*
 * Builds the data path by placing the running application's name between two stored string pieces.
 */
using DorlaTor;
using System.Runtime.CompilerServices;
using Text;

namespace Paths
{
	internal class ApplicationPaths
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string GetDataPath()
		{
			return Strings.Get(7416) + WpfApplication.GetInstance().GetAppInfo().GetName() + Strings.Get(7436);
		}
	}
}
