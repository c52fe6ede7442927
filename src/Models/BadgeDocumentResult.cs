/*
 * Carries the outcome of a badge request: either a document with its bytes, file name and content
 * type (IsDocument true), or a non-document reply with action, UI fields and raw JSON.
 */
using System;

namespace ZalreFen.Models
{
    public sealed class BadgeDocumentResult
    {
        // If not a document, Action may be PRINT_UNSUPPORTED / ALREADY_PRINTED / FORWARD_BACK
        public string? Action { get; set; }

        public string? UiState { get; set; }
        public string? UiMessage { get; set; }
        public string? RawJson { get; set; }

        public string? UiLottieUrl { get; set; }

        public bool IsDocument { get; set; }
        public byte[]? Bytes { get; set; }
        public string? FileName { get; set; }
        public string? ContentType { get; set; }
    }
}
