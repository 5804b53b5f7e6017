/*
 * Runs the in-app report self-check and verifies that user notes are quoted and that their HTML
 * and Markdown are escaped, so a script tag never appears verbatim.
 */
using Xunit;

namespace DriverPilot.UnitTests;

public class SystemReportJobTests
{
    [Fact]
    public void InAppReportChecksPass() => Assert.StartsWith("PASS: schema", SystemReportTests.RunBackend());

    [Fact]
    public void NotesCannotInjectMarkdownOrHtml()
    {
        var text = SystemReport.Create(SystemReportTests.Fixture(), "<script>x</script>\n# Titel [Link](ziel) **fett**", "", "", "").Text;
        Assert.Contains("> &lt;script&gt;x&lt;/script&gt;\n> \\# Titel \\[Link\\](ziel) \\*\\*fett\\*\\*", text);
        Assert.DoesNotContain("<script>", text);
    }
}
