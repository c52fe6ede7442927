/*
 * Holds the action and UI fields that are deserialized from the badge endpoint's JSON reply.
 */
using System;

namespace ZalreFen.Models
{
    public sealed class BadgeActionResponse
    {
        public string? Action { get; set; } = "";
        public string? UiState { get; set; }
        public string? UiMessage { get; set; }
        public string? UiLottieUrl { get; set; } = "";
    }
}
