namespace Oblatix.ManicTime.Server.SharedReports;

/// <summary>
/// A report shared by link; Hash is the link's secret part.
/// </summary>
public record SharedReport(int Id, string Hash, string Name, string[] TagCombinations, int BillableFilterType);
