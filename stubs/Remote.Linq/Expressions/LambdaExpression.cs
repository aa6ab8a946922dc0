// Stands in for the Remote.Linq package, which the package registry here does not serve.
namespace Remote.Linq.Expressions;

/// <summary>
/// A plain serializable form of a lambda <c>service =&gt; service.Method(arg1, ...)</c>.
/// </summary>
public sealed class LambdaExpression
{
    /// <summary>
    /// AssemblyQualifiedName of the delegate type, such as Action&lt;TService&gt;.
    /// </summary>
    public string DelegateType { get; set; } = string.Empty;

    public string DeclaringType { get; set; } = string.Empty;

    public string MethodName { get; set; } = string.Empty;

    public List<string> ParameterTypes { get; set; } = [];

    public List<Argument> Arguments { get; set; } = [];
}

/// <summary>
/// An argument's value, evaluated when the call was captured, with the name of its type.
/// </summary>
public sealed class Argument
{
    /// <summary>
    /// AssemblyQualifiedName of the value's type, or null for a null value.
    /// </summary>
    public string? Type { get; set; }

    public object? Value { get; set; }
}
