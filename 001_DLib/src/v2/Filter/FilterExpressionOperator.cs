/*
 * Lists the operators a filter expression node can take.
 */
namespace DLib.v2.Filter
{
	public enum FilterExpressionOperator
	{
		feoNone = -1,
		feoLeaf = 0,
		feoAnd = 1,
		feoOr = 2,
		feoNotAnd = 3,
		feoNotOr = 4,
	}
}
