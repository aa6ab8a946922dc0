using System.Linq.Expressions;

namespace Elladex.Persistence.Scheduler.Utilities;

/// <summary>
/// Reads names out of an enqueued lambda for logging.
/// </summary>
internal static class ExpressionInfoHelper
{
    /// <summary>
    /// The name of the method that the lambda's body calls.
    /// </summary>
    public static string GetMemberName(LambdaExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        return ((MethodCallExpression)expression.Body).Method.Name;
    }
}
