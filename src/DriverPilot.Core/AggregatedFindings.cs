namespace DriverPilot;

public sealed record AggregatedFindingsResult(IReadOnlyList<Finding> ComputerFindings, IReadOnlyList<Finding> ManufacturerFindings, IReadOnlyList<Finding> AggregatedFindings, VendorAssessmentResult? AssessmentResult);

public static class AggregatedFindings
{
    public static AggregatedFindingsResult Build(Snapshot snapshot, ManufacturerReport? manufacturerReport)
    {
        var nativeFindings = snapshot == Snapshot.Empty ? Outcome.Empty().Findings : Outcome.Run(snapshot).Findings;
        var manufacturerFindings = manufacturerReport?.Findings is { } findings ? [.. findings] : (IReadOnlyList<Finding>)[];
        var aggregated = nativeFindings.Concat(manufacturerFindings).ToArray();
        return new(nativeFindings, manufacturerFindings, aggregated, manufacturerReport is null ? null : VendorAssessment.Assess(manufacturerReport));
    }
}
