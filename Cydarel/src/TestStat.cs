/*
 * Three test-progress counters; nothing here ties testing or done to total.
 */
namespace Cydarel
{
	public struct TestStat
	{
		public int testing;
		public int done;
		public int total;
	}
}
