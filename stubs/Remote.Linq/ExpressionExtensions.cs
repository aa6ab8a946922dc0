// Stands in for the Remote.Linq package, which the package registry here does not serve.
using System.Linq.Expressions;
using System.Reflection;

namespace Remote.Linq;

/// <summary>
/// Turns a one-parameter method-call lambda into its serializable form and back.
/// </summary>
public static class ExpressionExtensions
{
    public static Expressions.LambdaExpression ToRemoteLinqExpression(this LambdaExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);

        // This stub accepts only a one-parameter lambda whose body calls a method on that
        // parameter and throws NotSupportedException for anything else, whereas Remote.Linq
        // translates general expression trees.
        if (expression.Parameters.Count != 1 || expression.Body is not MethodCallExpression call || call.Object != expression.Parameters[0])
        {
            throw new NotSupportedException($"Only a lambda of one parameter whose body calls a method on that parameter is supported: `{expression}`");
        }

        // Generic method calls also throw in this stub, though Remote.Linq translates them.
        if (call.Method.IsGenericMethod)
        {
            throw new NotSupportedException($"Generic methods are not supported: `{call.Method.Name}`");
        }

        ParameterFinder finder = new(expression.Parameters[0]);

        return new Expressions.LambdaExpression
        {
            DelegateType = expression.Type.AssemblyQualifiedName!,
            DeclaringType = call.Method.DeclaringType!.AssemblyQualifiedName!,
            MethodName = call.Method.Name,
            ParameterTypes = [.. call.Method.GetParameters().Select(parameter => parameter.ParameterType.AssemblyQualifiedName!)],
            Arguments = [.. call.Arguments.Select(argument => Evaluate(argument, finder))]
        };
    }

    public static LambdaExpression ToLinqExpression(this Expressions.LambdaExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);

        Type delegateType = Type.GetType(expression.DelegateType, throwOnError: true)!;
        Type declaringType = Type.GetType(expression.DeclaringType, throwOnError: true)!;
        Type[] parameterTypes = [.. expression.ParameterTypes.Select(name => Type.GetType(name, throwOnError: true)!)];
        MethodInfo method = declaringType.GetMethod(expression.MethodName, parameterTypes)
            ?? throw new MissingMethodException(declaringType.FullName, expression.MethodName);

        ParameterExpression parameter = Expression.Parameter(delegateType.GetGenericArguments()[0], "service");
        IEnumerable<Expression> arguments = expression.Arguments.Select((argument, index) => Expression.Constant(argument.Value, parameterTypes[index]));

        return Expression.Lambda(delegateType, Expression.Call(parameter, method, arguments), parameter);
    }

    private static Expressions.Argument Evaluate(Expression argument, ParameterFinder finder)
    {
        if (finder.IsUsedIn(argument))
        {
            throw new NotSupportedException($"An argument that uses the lambda's parameter is not supported: `{argument}`");
        }

        object? value = Expression.Lambda<Func<object?>>(Expression.Convert(argument, typeof(object))).Compile().Invoke();
        return new Expressions.Argument { Type = value?.GetType().AssemblyQualifiedName, Value = value };
    }

    /// <summary>
    /// Tells whether an expression refers to the given parameter.
    /// </summary>
    private sealed class ParameterFinder : ExpressionVisitor
    {
        private readonly ParameterExpression _parameter;
        private bool _found;

        public ParameterFinder(ParameterExpression parameter)
        {
            _parameter = parameter;
        }

        public bool IsUsedIn(Expression expression)
        {
            _found = false;
            Visit(expression);
            return _found;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            _found |= node == _parameter;
            return node;
        }
    }
}
