/*
 * Positional records hold a diagnosis result: a CaseResult carries identifying fields, a revision
 * number, a summary and lists of facts, hypotheses, next steps, open questions, warnings and
 * sources.
 */
using System.Collections.Generic;

namespace DriverPilot.RemoteDiagnosis;

public sealed record ResultFact(
    string Id,
    string Text,
    IReadOnlyList<ResultReference> References);

public sealed record ResultHypothesis(
    string Text,
    bool Proven,
    IReadOnlyList<string> FactRefs);

/// <summary>
/// Rollback and AbortCondition default to null, so callers may omit them; every other step field
/// must be supplied.
/// </summary>
public sealed record ResultStep(
    string Title,
    string Rationale,
    string Instructions,
    string RiskClass,
    string RequiredPrivileges,
    string ExpectedOutcome,
    string? Rollback = null,
    string? AbortCondition = null);

public sealed record ResultSource(string Title, string Url);

public sealed record CaseResult(
    string ResultSchemaVersion,
    string CaseId,
    string ScanId,
    string ReportSha256,
    int Revision,
    string ReleasedAt,
    string Origin,
    string Summary,
    IReadOnlyList<ResultFact> Facts,
    IReadOnlyList<ResultHypothesis> Hypotheses,
    IReadOnlyList<ResultStep> NextSteps,
    IReadOnlyList<string> OpenQuestions,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<ResultSource> Sources);
