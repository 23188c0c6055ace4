namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// The named values of a timeline entity.
/// </summary>
public class EntityValues : Dictionary<string, object>
{
    public EntityValues()
    {
    }

    public EntityValues(IEnumerable<KeyValuePair<string, object>> values)
        : base(values)
    {
    }

    /// <summary>
    /// Leaves out the null values; a later value of a name replaces an earlier one.
    /// </summary>
    public static EntityValues CreateNonNullValues(params KeyValuePair<string, object>[] values)
        => new(values.Where(v => v.Value != null).GroupBy(v => v.Key).Select(g => g.Last()));
}
