/*
 * Five lowercase patch expression kinds; none is the zero value and default.
 */
namespace Cydarel.Html5Patch
{
	public enum PatchExprType
	{
		none,
		text,
		regex,
		file,
		option
	}
}
