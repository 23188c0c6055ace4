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
