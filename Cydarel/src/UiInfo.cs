/*
 * Groups a UI Process with an int open field and a pending-open flag.
 */
using System.Diagnostics;

namespace Cydarel
{
	public struct UiInfo
	{
		public Process proc;
		public int open;
		public bool openPending;
	}
}
