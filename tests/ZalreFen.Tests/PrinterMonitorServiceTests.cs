/*
 * Drives the printer monitor against a printer reading that the test controls. The test build
 * supplies the partial ReadHealth, which returns a static field the test overwrites. The test then
 * checks three things: Current is filled as soon as Start returns, no event fires while the
 * reading stays the same, and exactly one HealthChanged fires once it differs.
 */
using System.Threading.Channels;
using ZalreFen.Models;
using ZalreFen.Services;

namespace ZalreFen.Services
{
    /// <summary>
    /// The test build's reading of the default printer (the app asks System.Printing): whatever
    /// the test sets.
    /// </summary>
    public sealed partial class PrinterMonitorService
    {
        /// <summary>
        /// The monitor's polling reads this field while the test thread writes it, hence volatile.
        /// Because it is static, it is shared by every monitor in the test run.
        /// </summary>
        internal static volatile PrinterHealth Reading = new PrinterHealth { IsOk = true, Message = "" };

        private static partial PrinterHealth ReadHealth() => Reading;
    }
}

namespace ZalreFen.Tests
{
    public class PrinterMonitorServiceTests
    {
        [Fact]
        public async Task Start_TakesTheFirstReadingAtOnce_ThenRaisesHealthChangedOnlyOnAChange()
        {
            PrinterMonitorService.Reading = new PrinterHealth { IsOk = false, Message = "Out of paper" };
            var monitor = new PrinterMonitorService();
            var changes = Channel.CreateUnbounded<PrinterHealth>();
            monitor.HealthChanged += h => changes.Writer.TryWrite(h);

            // Current is checked straight after this call, so Start must take its first reading
            // before it returns.
            monitor.Start(20);
            try
            {
                Assert.False(monitor.Current.IsOk);
                Assert.Equal("Out of paper", monitor.Current.Message);
                // The pause spans many polls of the unchanged reading. If any of those polls
                // raised an event, the channel would not be empty here.
                await Task.Delay(200);
                Assert.False(changes.Reader.TryRead(out _));

                PrinterMonitorService.Reading = new PrinterHealth { IsOk = true, Message = "" };
                // WithinAsync keeps a missing event from hanging the test.
                var change = await TestEnvironment.WithinAsync(changes.Reader.ReadAsync().AsTask());
                Assert.True(change.IsOk);
                Assert.True(monitor.Current.IsOk);
                await Task.Delay(200);
                Assert.False(changes.Reader.TryRead(out _));
            }
            finally
            {
                // Stopping in finally means no poll keeps reading the shared static after the test
                // ends.
                monitor.Stop();
            }
        }
    }
}
