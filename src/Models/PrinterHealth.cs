/*
 * Holds one printer reading: whether it is fine, and the issue text when not.
 */
namespace ZalreFen.Models
{
    public sealed class PrinterHealth
    {
        public bool IsOk { get; init; }
        public string? Message { get; init; }
    }
}
