namespace Elladex.Persistence.Scheduler.Example;

/// <summary>
/// The example's own service, whose calls run as background jobs.
/// </summary>
public sealed class Greeter
{
    public void Greet(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Console.WriteLine($"Привет, {name}!");
    }

    public async Task GreetAsync(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        await Task.Delay(100);
        Console.WriteLine($"Пока, {name}!");
    }
}
