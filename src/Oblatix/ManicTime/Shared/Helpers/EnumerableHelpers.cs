namespace Oblatix.ManicTime.Shared.Helpers;

public static class EnumerableHelpers
{
    public static void Each<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
            action(item);
    }

    public static bool NullableSequenceEqual<T>(this IEnumerable<T> first, IEnumerable<T> second)
        => first == null || second == null ? first == null && second == null : first.SequenceEqual(second);
}

public static class NullFilteringHelpers
{
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class => items.Where(i => i != null);
}
