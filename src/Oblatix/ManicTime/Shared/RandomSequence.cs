using System.Globalization;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A change timestamp that clients send back to ask for what changed after it.
/// </summary>
public record RandomSequence(long Value)
{
    public string Format() => Value.ToString(CultureInfo.InvariantCulture);
}
