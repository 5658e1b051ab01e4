using System.Security.Cryptography;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Vml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZalbeTra.Server.Core.Persistence;

// 성적표 구조에 따른 .xlsx 출력 계층.
//
// 논리층과 표현층을 시트 단위로 분리한다.
//  - ExcelReportSheet : 서식이 제거된 행 배열(논리). 배점 산출 입력(Entry) 포함.
//                       Excel 또는 이후 HTML/문서 계열 출력이 공통으로 소비한다.
//  - ExcelReportLayout : 컬럼 폭·테두리·인쇄 방향 등 Excel 전용 표현 메타.
// 행 값은 서식이 제거된 텍스트로 이미 평탄화되어 오므로 이 계층은 행을 변환하지 않는다.
public sealed record ExcelReportLayout(
    IReadOnlyList<ExcelReportColumn> Columns,
    bool Borders = true,
    bool Landscape = false,
    string? Note = null);

/// <summary>
/// Rows arrive already flattened to plain text and this layer does not transform them. Entry is
/// null for sheets that carry no score-entry data.
/// </summary>
public sealed record ExcelReportSheet(
    string Name,
    string HeaderHtml,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    string FooterHtml = "",
    ScoreEntryExport? Entry = null);

// 성적입력대상 출력용 입력.
//  - AutoRaw     : CN090 자동채점 raw 점수 (미채점이면 null)
//  - RawMax      : 자동문항 raw 배점만의 합 (수기문항 배점 제외)
//  - Manual      : CN090 수기 raw 점수. 형상은 문항행 bridge
//                  StorageKind(점수/정오/체크)와 1:1 대응
//  - Questions   : 문항(순서, 배점). 배점 합 = CN060 allocated_score 합
//
// 최종 배점·반올림 규칙·합격점은 채점 주관, 총점·합격여부는
// 출제 주관이 소유하므로 이 출력 계층이 재계산하지 않는다.
public sealed record ScoreEntryExportRow(
    double? AutoRaw,
    double RawMax,
    int Penalty,
    IReadOnlyList<double?> Manual);

/// <summary>
/// Nothing in this record ties MaxScore to the question scores or ties Rows to Questions.
/// RoundRule, RoundDigit and PassScore are carried as given and are not applied here.
/// </summary>
public sealed record ScoreEntryExport(
    IReadOnlyList<(string Label, double MaxScore)> Questions,
    IReadOnlyList<ScoreEntryExportRow> Rows,
    double MaxScore,
    int RoundRule,
    int RoundDigit,
    double PassScore);
