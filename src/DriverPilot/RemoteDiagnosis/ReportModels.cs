/*
 * Holds the plain data that goes into a remote diagnosis report: symptom details with optional
 * WowInput data, the user's consent flags, and an exception for rejected input.
 */
using System;
using System.Text.Json;

namespace DriverPilot.RemoteDiagnosis
{
    public sealed class ReportInputException : Exception
    {
        public ReportInputException(string message) : base(message)
        {
        }
    }

    public sealed record WowInput(string GameBuild, string ProblemScope, string AddonTest);

    /// <summary>
    /// Wow defaults to null, so callers without WowInput data can leave it out; as records, two
    /// inputs with equal field values compare equal.
    /// </summary>
    public sealed record SymptomInput(
        string Category,
        string Description,
        string ReproductionSteps,
        WowInput? Wow = null);

    public sealed record ReportConsent(
        string PrivacyNoticeVersion,
        string AcceptedAt,
        bool UploadApproved,
        bool ExternalAiAllowed);
}
