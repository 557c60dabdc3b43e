using System.Globalization;

namespace PrilaTra;

/// <summary>
/// Plain-language findings for one source sample. Outcome already states what the status code
/// means, so these lines only add what the other fields of the sample show, each with the limit of
/// what it can prove.
/// </summary>
internal static class DiagnosticKnowledge
{
    internal static string[] Findings(PlaylistDiagnostics.Sample s)
    {
        var lines = new List<string>();
        if (s.Html)
            lines.Add("The source answered with a web page instead of media; the address may lead to a provider notice or sign-in page.");
        if (s.Encrypted)
            lines.Add("The HLS playlist declares encryption; the sample could not inspect the media inside the segments.");
        if (s.Wait > 0)
            lines.Add($"The server asked for a wait of {s.Wait} s before further requests.");
        if (s.Failure == "timeout")
            lines.Add("No further bytes arrived before the sample time limit" + Phase(s) + ". A timeout alone does not identify the cause.");
        else if (s.Failure is { Length: > 0 } failure)
            lines.Add("The sample ended with " + failure + Phase(s) + ".");
        // Only a measured rate below the rate the playlist itself declares is reported; other
        // comparisons would need a longer sample.
        if (s.Rate is double rate && s.HlsDeclaredMbps is double declared && rate < declared)
            lines.Add("Sample throughput " + rate.ToString("0.0", CultureInfo.InvariantCulture) + " Mbps was below the declared HLS bitrate of "
                + declared.ToString("0.00", CultureInfo.InvariantCulture) + " Mbps (low evidence: one short sample).");
        return [.. lines];
    }

    private static string Phase(PlaylistDiagnostics.Sample s) => s.Phase is { Length: > 0 } phase ? " while reading " + phase : "";
}
