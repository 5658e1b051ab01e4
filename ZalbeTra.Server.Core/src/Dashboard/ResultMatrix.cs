namespace ZalbeTra.Server.Core.Dashboard;

/// <summary>Строка матрицы результатов — студент и его баллы по порядку предметов.</summary>
public sealed record MatrixStudentRow(string Code, string Name, IReadOnlyList<string> Cells);

/// <summary>Агрегатная матрица баллов.</summary>
public sealed record ResultMatrix(IReadOnlyList<string> SubjectTitles, IReadOnlyList<MatrixStudentRow> Rows);
