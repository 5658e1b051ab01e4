namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// Данные экспорта ручного ввода баллов в Excel: имена вопросов с их весом
/// и строки по учащимся. Ячейки Manual — баллы по вопросам (null — балла нет).
/// </summary>
public sealed record ScoreEntryExport(
    IReadOnlyList<(string Name, double Weight)> Questions,
    IReadOnlyList<ScoreEntryExportRow> Rows,
    double MaxScore,
    int RoundRule,
    int RoundDigit,
    double PassScore);

/// <summary>
/// One row per student; Manual holds per-question points, presumably aligned by index with
/// Questions, and AutoRaw may be null when no automatic score exists.
/// </summary>
public sealed record ScoreEntryExportRow(
    double? AutoRaw,
    double RawMax,
    int Penalty,
    IReadOnlyList<double?> Manual);
