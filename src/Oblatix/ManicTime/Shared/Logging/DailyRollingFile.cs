using System.Globalization;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Appends lines to one file a day ("name-yyyyMMdd.ext") and keeps the files of the last
/// daysToKeep days.
/// </summary>
public class DailyRollingFile
{
    private readonly string _directory;
    private readonly string _name;
    private readonly string _extension;
    private readonly int _daysToKeep;
    private readonly object _syncRoot = new();
    private DateTime _currentDay;

    public DailyRollingFile(string filePath, int daysToKeep)
    {
        _directory = Path.GetDirectoryName(Path.GetFullPath(filePath))!;
        _name = Path.GetFileNameWithoutExtension(filePath);
        _extension = Path.GetExtension(filePath);
        _daysToKeep = daysToKeep;
    }

    public string GetFilePath(DateTime day) => Path.Combine(_directory, $"{_name}-{day:yyyyMMdd}{_extension}");

    public void WriteLine(string line)
    {
        lock (_syncRoot)
        {
            var today = DateTime.Now.Date;
            if (today != _currentDay)
            {
                Directory.CreateDirectory(_directory);
                _currentDay = today;
                DeleteOldFiles(today);
            }

            File.AppendAllText(GetFilePath(today), line + Environment.NewLine);
        }
    }

    private void DeleteOldFiles(DateTime today)
    {
        foreach (var file in Directory.EnumerateFiles(_directory, $"{_name}-*{_extension}"))
        {
            var datePart = Path.GetFileNameWithoutExtension(file)[(_name.Length + 1)..];
            if (DateTime.TryParseExact(datePart, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                && day <= today.AddDays(-_daysToKeep))
                File.Delete(file);
        }
    }
}
