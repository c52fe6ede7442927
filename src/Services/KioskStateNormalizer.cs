using System.Text;

namespace ZalreFen.Services
{
    /// <summary>
    /// Turns backend states, actions and error texts into the kiosk's state names (upper case,
    /// letters and digits only, e.g. DOUBLEBADGE, REQUIRESFULLPAYMENT, LEADCREATED).
    /// </summary>
    public static class KioskStateNormalizer
    {
        public static string NormalizeState(string? state)
        {
            if (string.IsNullOrEmpty(state)) return "";

            var sb = new StringBuilder(state.Length);
            foreach (var c in state)
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// A blank state is taken from the message; the backend's spellings and actions are folded
        /// into the state names the kiosk knows. Any other state passes through normalized.
        /// </summary>
        public static string NormalizeKioskState(string? state, string? message)
        {
            var s = NormalizeState(state);
            if (s.Length == 0)
                return string.IsNullOrWhiteSpace(message) ? "" : MapErrorToKioskState(message);

            return s switch
            {
                "NOTFULLYPAID" => "REQUIRESFULLPAYMENT",
                "DOUBLEBADGED" or "ALREADYPRINTED" => "DOUBLEBADGE",
                "BLACKLISTED" or "PARTICIPANTTYPEBLACKLISTED" or "PARTICIPANTTYPEBLACKLIST" => "BLACKLIST",
                "PRINTUNSUPPORTED" or "FORWARDBACK" => "DENIED",
                _ => s
            };
        }

        /// <summary>
        /// Picks a refusal screen from an error text. It never returns NOCONNECTION or
        /// PRINTERISSUE, which block the kiosk until the connection or printer recovers.
        /// </summary>
        public static string MapErrorToKioskState(string? message)
        {
            var text = message ?? "";
            if (Has(text, "blacklist")) return "BLACKLIST";
            if (Has(text, "already printed") || Has(text, "bereits")) return "DOUBLEBADGE";
            if (Has(text, "payment") || Has(text, "paid") || Has(text, "zahlung")) return "REQUIRESFULLPAYMENT";
            return "DENIED";
        }

        private static bool Has(string text, string part) => text.Contains(part, StringComparison.OrdinalIgnoreCase);
    }
}
