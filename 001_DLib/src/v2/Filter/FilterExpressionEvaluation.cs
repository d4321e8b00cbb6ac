
/*
 * Carries an operational result set, a column number and a single-column flag, starting as null,
 * the unresolved marker and false.
 */
namespace DLib.v2.Filter
{
    public class FilterExpressionEvaluation
    {
        public DOperationalResultSet evaluationResult;
        public short columnNo;
        public bool singleColumnExpression;

        public FilterExpressionEvaluation()
        {
            evaluationResult = null;
            columnNo = -(short)RC.DC_Unintialized;
            singleColumnExpression = false;
        }
    }
}
