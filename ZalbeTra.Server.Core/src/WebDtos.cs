/*
 * Immutable records carrying web exam requests (login, code, join, answer, id) and the paper with
 * its questions, saved answers and optional display settings.
 */
namespace ZalbeTra.Server.Core;

using System.Collections.Generic;
using ZalbeTra.Shared.Exam;

public sealed record WebLoginReq(string Code, string Password);
public sealed record WebCodeReq(string Code);
public sealed record WebJoinReq(string Code, int SubjectId);
public sealed record WebAnswerReq(long CandidateId, int QuestionId, string AnswersText, long ClientSeq);
public sealed record WebIdReq(long CandidateId);

/// <summary>
/// A question can hold nested sub-questions through Children, which defaults to null rather than an
/// empty list, so callers must check for null.
/// </summary>
public sealed record WebQuestion(int Id, string Kind, string Html, double Score, int AllowedChoices,
    IReadOnlyList<AnswerOptionDto> Options, IReadOnlyList<WebQuestion>? Children = null);

public sealed record WebPaper(long CandidateId, string CandidateName, string SubjectTitle, int RemainingSec,
    IReadOnlyList<WebQuestion> Questions, IReadOnlyList<SavedAnswerDto> Saved, ExamDisplayDto? Display = null);
