/*
 * Pins down the library's helper code with xUnit tests: message statistics and uptime timing,
 * asynchronous event raising, server-details cloning, a timed lock, sequence values,
 * date/hex/escape formatting, properties files, gzip compression, HTTP header reading and
 * cross-thread calls on Windows Forms controls. Each test builds its own inputs, so the tests
 * share no state apart from static helpers such as the sequence generator. Threaded tests
 * coordinate through events and bounded waits, so a fault shows up as a failed assertion rather
 * than a hung run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EvteNex.DiffusionCore.Buffering;
using EvteNex.DiffusionCore.Connection;
using EvteNex.DiffusionCore.Exceptions;
using EvteNex.DiffusionCore.ExtensionMethods;
using EvteNex.DiffusionCore.Messaging;
using EvteNex.DiffusionCore.Messaging.Statistics;
using EvteNex.DiffusionCore.Messaging.Topic;
using EvteNex.DiffusionCore.Threading;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    public class UtilityTests
    {
        /// <summary>
        /// Builds delta messages on one fixed topic, so two messages made here differ only in the
        /// body they carry.
        /// </summary>
        private static DeltaMessage Delta(string body)
        {
            var delta = new DeltaMessage("A/B", 100);
            delta.Put(body);
            return delta;
        }

        [Fact]
        public void StatisticsCountTheMessagesTheirSizesAndTheUptime()
        {
            var small = Delta("a");
            var large = Delta("abcdefghij");
            var topicStatistics = new TopicStatisticsImpl();
            // Logging the large message with a count of 3 and the small one with 1 gives four
            // messages, so the expected average weights the large size three times: (3 × large +
            // small) / 4.
            topicStatistics.LogOutboundMessage(large, 3);
            topicStatistics.LogOutboundMessage(small, 1);

            var stats = topicStatistics.OutboundMessageStatistics;
            Assert.Equal(4, stats.NumberOfMessages);
            Assert.Equal(small.Size(), stats.MinimumMessageSize);
            Assert.Equal(large.Size(), stats.MaximumMessageSize);
            Assert.Equal((3 * large.Size() + small.Size()) / 4, stats.AverageMessageSize);

            var single = new MessageStatisticsImpl();
            single.LogMessage(large);
            Assert.Equal(1, single.NumberOfMessages);
            Assert.Equal(large.Size(), single.MinimumMessageSize);
            Assert.Equal(large.Size(), single.AverageMessageSize);

            // After StopTiming the start time reads -1 and the uptime is frozen, so it must not
            // grow across the first sleep. After StartTiming it must grow again; the check allows
            // 10 of the 15 ms to leave room for timer resolution.
            topicStatistics.StopTiming();
            var stopped = topicStatistics.UptimeMillis;
            Assert.Equal(-1, topicStatistics.StartTimeMillis);
            Thread.Sleep(15);
            Assert.Equal(stopped, topicStatistics.UptimeMillis);
            topicStatistics.StartTiming();
            Thread.Sleep(15);
            Assert.True(topicStatistics.UptimeMillis >= stopped + 10);
        }

        [Fact]
        public void RaiseAsyncRunsEveryHandlerAndKeepsAHandlersFaultFromTheRaiser()
        {
            // The countdown reaches zero only if both handlers run. The first handler throws after
            // signalling, so the test passes only if the second one still runs.
            var called = new CountdownEvent(2);
            EventHandler<EventArgs> handlers = (s, e) => { called.Signal(); throw new InvalidOperationException(); };
            handlers += (s, e) => called.Signal();

            // Reaching the next line shows that the first handler's exception did not propagate
            // out of RaiseAsync to the caller.
            handlers.RaiseAsync(this, EventArgs.Empty);

            Assert.True(called.Wait(5000));
        }

        [Fact]
        public void ACloneIsADeepCopyWithItsOwnId()
        {
            var details = new TcpServerDetailsImpl("h1", 8080) { UserName = "u" };

            // The clone must get a new Id but keep the host, port and transport shown by ToString,
            // and changing its UserName must leave the original's value untouched.
            var clone = (ServerDetailsImpl)details.Clone();
            clone.UserName = "other";

            Assert.NotEqual(details.Id, clone.Id);
            Assert.Equal("h1:8080 [TCP]", clone.ToString());
            Assert.Equal("u", details.UserName);
        }

        [Fact]
        public void TimedLockTimesOutWhileAnotherThreadHoldsTheLockAndDisposeReleasesIt()
        {
            var target = new object();
            var held = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // The holder takes the lock, sets held so the main thread knows it is taken, and keeps
            // it until release is set.
            var holder = new Thread(() =>
            {
                using (TimedLock.Lock(target))
                {
                    held.Set();
                    release.Wait();
                }
            });
            holder.Start();
            held.Wait();

            // While the holder owns the monitor, a 20 ms attempt must end in LockTimeoutException
            // instead of blocking.
            Assert.Throws<LockTimeoutException>(() => TimedLock.Lock(target, TimeSpan.FromMilliseconds(20)));
            release.Set();
            holder.Join();
            // Once the holder has exited, the lock is free, and disposing the returned value must
            // exit the monitor, which the final assertion checks.
            using (TimedLock.Lock(target, TimeSpan.FromMilliseconds(1000)))
            {
                Assert.True(Monitor.IsEntered(target));
            }
            Assert.False(Monitor.IsEntered(target));
        }

        [Fact]
        public void SequenceValuesAreBase62AndIncrease()
        {
            // Digits run 0-9, a-z, A-Z, and each value is read as a base-62 number via n * 62 +
            // index; for example "1a" gives 1 * 62 + 10 = 72. Every value must be strictly greater
            // than the one before it.
            const string digits = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
            var values = Enumerable.Range(0, 100)
                                   .Select(i => SequenceGenerator.NextValue().Aggregate(0L, (n, c) => n * 62 + digits.IndexOf(c)))
                                   .ToList();

            for (var i = 1; i < values.Count; i++)
            {
                Assert.True(values[i] > values[i - 1]);
            }
        }

        [Fact]
        public void DatesAndTimesAreFormattedWithMilliseconds()
        {
            var date = new DateTime(2020, 1, 2, 3, 4, 5, 67);

            // Milliseconds follow a colon and are padded to three digits (67 becomes 067).
            // FormatTime gives the same text for a DateTime and for its tick count.
            Assert.Equal("2020.01.02 03:04:05:067", Utils.FormatDate(date));
            Assert.Equal("03:04:05:067", Utils.FormatTime(date));
            Assert.Equal("03:04:05:067", Utils.FormatTime(date.Ticks));
            // 3600000 ms is one hour; the expected text keeps a zero-seconds part and has a space
            // at each end.
            Assert.Equal(" 1 hour 0 seconds ", Utils.FormatElapsedTime(3600000));
        }

        [Fact]
        public void HexAndEscapeConversions()
        {
            // Parsing accepts mixed-case hex. BytesToHexString prefixes each byte with its index,
            // while DebugPrintHex drops a leading zero and puts a space after each byte.
            var bytes = Utils.HexStringToByteArray("0aFf");

            Assert.Equal(new byte[] { 0x0A, 0xFF }, bytes);
            Assert.Equal("[0]0a, [1]ff", Utils.BytesToHexString(bytes));
            Assert.Equal("a ff ", Utils.DebugPrintHex(bytes, 0, 2));
            // \t and \n become control characters and \\ becomes one backslash, while the unknown
            // \q keeps its backslash; a lone trailing backslash (next line) is also left as it is.
            Assert.Equal("a\tb\\c\\qd\n", Utils.ConvertEscapedCharacters(@"a\tb\\c\qd\n"));
            Assert.Equal(@"C:\dir\", Utils.ConvertEscapedCharacters(@"C:\dir\"));
        }

        [Fact]
        public void SavedPropertiesLoadBackWithoutCommentsAndOuterQuotes()
        {
            // A unique temp name keeps runs apart, and the finally block deletes the file even
            // when an assertion fails.
            var file = Path.Combine(Path.GetTempPath(), "utility-" + Guid.NewGuid() + ".properties");
            try
            {
                Utils.SavePropertiesFile(new Dictionary<string, string> { { "k1", "v=1" } }, file, 0);
                // The appended lines start with ';' or '\'', lack an '=', or are a padded pair
                // with a quoted value. Only k1 and k2 may load, in that order, with k2 trimmed and
                // unquoted and the '=' inside "v=1" kept.
                File.AppendAllText(file, "; note\n'note\nno pair\n k2 = \"v 2\" \n");

                var loaded = Utils.LoadProperties(file);

                Assert.Equal(new[] { "k1", "k2" }, loaded.Keys);
                Assert.Equal("v=1", loaded["k1"]);
                Assert.Equal("v 2", loaded["k2"]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CompressGivesGzipOfTheBytes()
        {
            var data = Encoding.ASCII.GetBytes("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaa");
            // Setting size to -1 first shows that Compress writes the compressed length through
            // the ref parameter.
            long size = -1;

            var compressed = Utils.Compress(data, ref size);

            Assert.Equal(compressed.Length, size);
            var back = new MemoryStream();
            // Decompressing with GZipStream and getting the input back shows that the output is
            // standard gzip.
            new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress).CopyTo(back);
            Assert.Equal(data, back.ToArray());
            // An empty input yields null rather than an empty array.
            Assert.Null(Utils.Compress(new byte[0], ref size));
        }

        [Fact]
        public void HttpHeadersAreReadLineByLineAndTheRestStaysInTheBuffer()
        {
            // Reading stops at the blank line, returns the lines without CRLF, and leaves the
            // buffer positioned at "rest".
            var buffer = new ByteBuffer(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching\r\nUpgrade: websocket\r\n\r\nrest"));

            Assert.Equal(new List<string> { "HTTP/1.1 101 Switching", "Upgrade: websocket" }, HttpUtils.ReadHttpHeaders(buffer));
            Assert.Equal("rest", Encoding.ASCII.GetString(buffer.Bytes, buffer.Position, buffer.Remaining));

            // After "Host: h" is read, "X\rY" holds a CR with no LF after it, and that must raise
            // DiffusionAPIException.
            buffer = new ByteBuffer(Encoding.ASCII.GetBytes("Host: h\r\nX\rY"));
            Assert.Equal("Host: h", HttpUtils.ReadHttpHeader(buffer));
            Assert.Throws<DiffusionAPIException>(() => HttpUtils.ReadHttpHeader(buffer));
            // A 129-character header line is rejected as a connection error.
            Assert.Throws<DiffusionConnectionException>(
                () => HttpUtils.ReadHttpHeaders(new ByteBuffer(Encoding.ASCII.GetBytes(new string('h', 129) + "\r\n"))));
        }

        /// <summary>
        /// The form's handle needs a display: under Xvfb, DISPLAY=:99.
        /// </summary>
        [Fact]
        public void InvokeSyncRunsTheDelegateOnTheControlsThreadAndWaitsForIt()
        {
            // The form is created on a dedicated STA thread, and reading Handle forces its window
            // to be made there, so that thread owns it.
            Form form = null;
            var ready = new ManualResetEventSlim();
            Exception failure = null;
            var ui = new Thread(() =>
            {
                try { form = new Form(); IntPtr handle = form.Handle; }
                catch (Exception e) { failure = e; }
                ready.Set();
                // The message loop runs only if creation worked; otherwise the main thread reports
                // the failure.
                if (failure == null) Application.Run();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ready.Wait(10000));
            // A form that cannot be made (no display) is reported with its cause.
            Assert.Null(failure);

            // The delegate returns the UI thread's id, which shows the call was marshalled; the
            // two-argument overload must pass 2 and 3 through.
            Assert.Equal(ui.ManagedThreadId, form.InvokeSync(() => Thread.CurrentThread.ManagedThreadId));
            Assert.Equal(ui.ManagedThreadId + 5, form.InvokeSync((a, b) => a + b + Thread.CurrentThread.ManagedThreadId, 2, 3));
            var runs = 0;
            // The action overload must have run once before InvokeSync returns, since runs is read
            // right after.
            form.InvokeSync(() => { runs++; });
            Assert.Equal(1, runs);
            // A Button that never got a handle runs the delegate on the calling thread.
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, new Button().InvokeSync(() => Thread.CurrentThread.ManagedThreadId));

            // ExitThread, run on the UI thread, ends Application.Run, so the join can succeed
            // within its bound.
            form.InvokeSync(Application.ExitThread);
            Assert.True(ui.Join(5000));
        }
    }
}
