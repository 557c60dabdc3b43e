namespace PrilaTra;

/// <summary>The local text reports the diagnostics surfaces save, and the log lines about them.</summary>
internal sealed partial class Skin
{
    /// <summary>
    /// A suggested file name such as "GALRETO-source-report-Movie title.txt"; characters a file
    /// name cannot hold become '_'.
    /// </summary>
    static string ReportName(string kind, string caption = "")
    {
        var name = "GALRETO-" + kind + "-report" + (caption.Trim() == "" ? "" : "-" + caption.Trim());
        foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
        return name + ".txt";
    }

    /// <summary>
    /// The report saved locally: what was checked and how, the issues the user ticked and their
    /// notes, then any evidence lines. Nothing of it is sent anywhere.
    /// </summary>
    string ReportText(string account, string title, string kind, string check, string route, string scope,
        IEnumerable<string>? evidence, IEnumerable<string> issues, string notes) =>
        string.Join(Environment.NewLine, new[]
        {
            "GALRETO · Source issue report", "Saved: " + DateTimeOffset.Now.ToString("O"),
            "Playlist: " + NameOf(account), "Title: " + title, "Type: " + kind, "Check: " + check,
            "Route: " + route, "Scope: " + scope, "Issues: " + string.Join("; ", issues), "Notes: " + notes,
        }.Concat(evidence ?? []));

    static void WriteDiagnosticMarker(string marker) => Hook.Log("DIAGNOSTICS_" + marker);

    /// <summary>A report that could not be written is logged by its format and the error's type.</summary>
    static void WriteReportFailure(string format, Exception error) =>
        Hook.Log("REPORT_SAVE_FAILED " + format + " " + error.GetBaseException().GetType().Name);
}
