/*
 * Pairs an expression string with its PatchExprType; a default instance has Type none.
 */
namespace Cydarel.Html5Patch
{
	public struct PatchExpr
	{
		public PatchExprType Type;
		public string Expr;
	}
}
