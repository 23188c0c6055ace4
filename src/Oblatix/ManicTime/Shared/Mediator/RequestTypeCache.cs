namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// A request whose handler answers with a TResponse.
/// </summary>
public interface IRequest<TResponse>;

/// <summary>
/// Finds request types by their type name, without regard to case.
/// </summary>
public class RequestTypeCache
{
    private readonly Dictionary<string, Type> _types = MainAssembly.Current.GetTypes()
        .Where(t => !t.IsAbstract && t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>)))
        .ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

    public Type GetType(string requestName) => _types.GetValueOrDefault(requestName);
}
