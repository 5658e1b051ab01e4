namespace ZalbeTra.Server.Core.Persistence;

/// <summary>One column of an <see cref="ExcelReportLayout"/>: header text and width (Excel character units, 0 = fit).</summary>
public sealed record ExcelReportColumn(string Header, double Width = 0);
