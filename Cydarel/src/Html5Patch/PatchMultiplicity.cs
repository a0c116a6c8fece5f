/*
 * Two patch multiplicities, once and all; once is the default value.
 */
namespace Cydarel.Html5Patch
{
	public enum PatchMultiplicity
	{
		once,
		all
	}
}
