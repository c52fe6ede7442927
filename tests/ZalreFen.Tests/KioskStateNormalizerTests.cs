/*
 * Pins the text-to-screen rules of the kiosk state normalizer. States are reduced to upper-case
 * letters and digits, and several spellings fold into one kiosk screen. When the state is blank,
 * the message text picks the screen instead. Error texts map to a refusal screen, with DENIED as
 * the fallback.
 */
using ZalreFen.Services;

namespace ZalreFen.Tests;

public class KioskStateNormalizerTests
{
    [Theory]
    [InlineData("lead_created", "LEADCREATED")]
    [InlineData(null, "")]
    public void NormalizeState_KeepsLettersAndDigitsInUpperCase(string? state, string expected)
        => Assert.Equal(expected, KioskStateNormalizer.NormalizeState(state));

    /// <summary>
    /// Both "double-badged" and "ALREADY_PRINTED" end up as DOUBLEBADGE. A state of " " counts as
    /// blank, so its message decides the screen. An empty state with no message stays empty rather
    /// than becoming DENIED.
    /// </summary>
    [Theory]
    [InlineData("NOT_FULLY_PAID", null, "REQUIRESFULLPAYMENT")]
    [InlineData("double-badged", null, "DOUBLEBADGE")]
    [InlineData("ALREADY_PRINTED", null, "DOUBLEBADGE")]
    [InlineData("PARTICIPANT_TYPE_BLACKLIST", null, "BLACKLIST")]
    [InlineData("PRINT_UNSUPPORTED", "Nicht möglich", "DENIED")]
    [InlineData("waiting", "Zahlung offen", "WAITING")]
    [InlineData(" ", "Badge wurde bereits gedruckt", "DOUBLEBADGE")]
    [InlineData("", null, "")]
    public void NormalizeKioskState_FoldsVariantsAndActions_BlankStateTakesTheMessage(string? state, string? message, string expected)
        => Assert.Equal(expected, KioskStateNormalizer.NormalizeKioskState(state, message));

    /// <summary>
    /// Any text that matches no known refusal gives DENIED, and so does null.
    /// </summary>
    [Theory]
    [InlineData("Participant type on BLACKLIST", "BLACKLIST")]
    [InlineData("Badge already printed", "DOUBLEBADGE")]
    [InlineData("Full payment required", "REQUIRESFULLPAYMENT")]
    [InlineData("Lost connection", "DENIED")]
    [InlineData(null, "DENIED")]
    public void MapErrorToKioskState_PicksARefusalScreenFromTheText(string? message, string expected)
        => Assert.Equal(expected, KioskStateNormalizer.MapErrorToKioskState(message));
}
