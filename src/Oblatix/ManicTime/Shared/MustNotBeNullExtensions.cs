namespace Oblatix.ManicTime.Shared;

public static class MustNotBeNullExtensions
{
    public static T MustNotBeNull<T>(this T? value, string name) where T : struct
        => value ?? throw new InvalidOperationException(name + " must not be null.");
}
