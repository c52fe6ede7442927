/*
 * Checks that PrinterStatusLine reads OK while the printer is fine, falls back to Printer issue
 * without a text and then shows the trimmed text. It also checks that it announces its own change
 * once for each input set.
 */
using ZalreFen.State;

namespace ZalreFen.Tests;

public class AppStateTests
{
    [Fact]
    public void PrinterStatusLine_FallsBackToPrinterIssue_AndIsAnnouncedWhenItsInputsChange()
    {
        var state = new AppState();
        var changed = new List<string?>();
        state.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        Assert.Equal("OK", state.PrinterStatusLine);

        state.PrinterOk = false;
        Assert.Equal("Printer issue", state.PrinterStatusLine);

        state.PrinterIssueText = "  Out of paper ";
        Assert.Equal("Out of paper", state.PrinterStatusLine);

        Assert.Equal(2, changed.Count(n => n == nameof(AppState.PrinterStatusLine)));
    }
}
