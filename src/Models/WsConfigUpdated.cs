/*
 * These are the shapes System.Text.Json reads the server's configUpdated socket message into. The
 * ui object carries two parts: a kiosk config with a name and an active flag, and the self
 * check-in UI with a banner URL, a text for each screen and a Lottie animation URL for each
 * screen. Every property is nullable, so a key the server leaves out comes through as null instead
 * of failing the read. JsonPropertyName fixes each wire key, so renaming a C# property changes
 * nothing on the wire, but changing an attribute breaks the read.
 */
using System.Text.Json.Serialization;

namespace ZalreFen.Models
{
    /// <summary>
    /// The server's "configUpdated" message on the device socket.
    /// </summary>
    public sealed class WsConfigUpdated
    {
        [JsonPropertyName("ui")]
        public WsUiPayload? Ui { get; set; }
    }

    public sealed class WsUiPayload
    {
        [JsonPropertyName("config")]
        public WsKioskConfig? Config { get; set; }

        [JsonPropertyName("selfCheckinUi")]
        public WsSelfCheckinUi? SelfCheckinUi { get; set; }
    }

    public sealed class WsKioskConfig
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Nullable, so a message that omits isActive can be told apart from one that sends false.
        /// </summary>
        [JsonPropertyName("isActive")]
        public bool? IsActive { get; set; }
    }

    public sealed class WsSelfCheckinUi
    {
        [JsonPropertyName("bannerUrl")]
        public string? BannerUrl { get; set; }

        [JsonPropertyName("messages")]
        public WsSelfCheckinMessages? Messages { get; set; }

        [JsonPropertyName("lottie")]
        public WsSelfCheckinLottie? Lottie { get; set; }
    }

    /// <summary>
    /// Serialized as it is into the kiosk page, which reads these camelCase keys.
    /// </summary>
    public sealed class WsSelfCheckinMessages
    {
        [JsonPropertyName("closed")] public string? Closed { get; set; }
        [JsonPropertyName("waiting")] public string? Waiting { get; set; }
        [JsonPropertyName("checking")] public string? Checking { get; set; }
        [JsonPropertyName("creating")] public string? Creating { get; set; }
        [JsonPropertyName("printing")] public string? Printing { get; set; }
        [JsonPropertyName("success")] public string? Success { get; set; }
        [JsonPropertyName("leadCreated")] public string? LeadCreated { get; set; }
        [JsonPropertyName("doubleBadge")] public string? DoubleBadge { get; set; }
        [JsonPropertyName("requiresFullPayment")] public string? RequiresFullPayment { get; set; }
        [JsonPropertyName("blacklist")] public string? Blacklist { get; set; }
        [JsonPropertyName("denied")] public string? Denied { get; set; }
    }

    /// <summary>
    /// Covers the same eleven screens as WsSelfCheckinMessages, each key being the message key plus
    /// Url; the order differs, the set does not.
    /// </summary>
    public sealed class WsSelfCheckinLottie
    {
        [JsonPropertyName("closedUrl")] public string? ClosedUrl { get; set; }
        [JsonPropertyName("waitingUrl")] public string? WaitingUrl { get; set; }
        [JsonPropertyName("checkingUrl")] public string? CheckingUrl { get; set; }
        [JsonPropertyName("printingUrl")] public string? PrintingUrl { get; set; }
        [JsonPropertyName("creatingUrl")] public string? CreatingUrl { get; set; }
        [JsonPropertyName("successUrl")] public string? SuccessUrl { get; set; }
        [JsonPropertyName("leadCreatedUrl")] public string? LeadCreatedUrl { get; set; }
        [JsonPropertyName("deniedUrl")] public string? DeniedUrl { get; set; }
        [JsonPropertyName("doubleBadgeUrl")] public string? DoubleBadgeUrl { get; set; }
        [JsonPropertyName("requiresFullPaymentUrl")] public string? RequiresFullPaymentUrl { get; set; }
        [JsonPropertyName("blacklistUrl")] public string? BlacklistUrl { get; set; }
    }
}
