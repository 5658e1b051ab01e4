/*
 * Declares an immutable candidate request record whose two machine fields default to null when
 * omitted.
 */
namespace ZalbeTra.Server.Core.Operate;

public sealed record OperateRequestDto(
    long Id,
    string Sbd,
    string FullName,
    string? FromMachine = null,
    string? ToMachine = null);
