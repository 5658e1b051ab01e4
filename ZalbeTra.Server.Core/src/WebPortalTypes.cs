/*
 * Immutable records carrying a join outcome with its WebPaper, and a status with remaining seconds
 * and commands.
 */
namespace ZalbeTra.Server.Core;

public sealed record WebJoinResult(bool Ok, string Message, WebPaper Paper);
public sealed record WebCmd(string Method, string Payload);
public sealed record WebPollResult(string Status, int RemainingSec, IReadOnlyList<WebCmd> Commands);
