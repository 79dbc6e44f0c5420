/*
 * Tests for the logging types. Each logger test uses LogBelowAndAbove to set a Warning threshold,
 * then checks that the Info entry is refused and the Warning entry comes out. The outputs covered
 * are a file, the shared trace listeners, debug output, an event log, a delegate, a composite of
 * loggers and the static LogService. Every entry's message is prefixed with a per-instance mark,
 * so output that other code also writes to can be filtered down to this test's own lines. Two
 * further tests pin the exact strings produced by the standard and custom formatters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EvteNex.DiffusionCore.Logging;
using Xunit;

namespace EvteNex.DiffusionCore.Tests
{
    public class LoggingTests : IDisposable
    {
        /// <summary>
        /// A unique temp folder for each test instance. It is not created here, because the file
        /// logger test checks that FileLogger creates its own folder.
        /// </summary>
        private readonly string theFolder = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid());
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens. Trace output, the event log and
        /// LogService are searched for this text to pick out this test's entries.
        /// </summary>
        private readonly string theMark = Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // The check is needed because tests that never write a file leave the folder
            // uncreated.
            if (Directory.Exists(theFolder)) Directory.Delete(theFolder, true);
        }

        private LogEntry Entry(LogSeverity aSeverity, string aMessage)
        {
            return new LogEntry(aSeverity, theMark + aMessage);
        }

        /// <summary>
        /// Logs "below" with Info and "above" with Warning through a logger whose threshold is Warning.
        /// </summary>
        private void LogBelowAndAbove(Logger aLogger)
        {
            // The threshold is set on the caller's logger and stays set afterwards. The file test
            // relies on this when its later Error entry still passes.
            aLogger.SeverityThreshold = LogSeverity.Warning;
            // Log reports with its return value: false when the entry is under the threshold, true
            // when it is written.
            Assert.False(aLogger.Log(Entry(LogSeverity.Info, "below")));
            Assert.True(aLogger.Log(Entry(LogSeverity.Warning, "above")));
        }

        /// <summary>
        /// Lines written to the shared trace listeners while the action runs, for this test's entries only.
        /// </summary>
        private string[] TracedLines(Action anAction)
        {
            // The output is collected in memory so that only what the action traced is returned.
            var text = new StringWriter();
            var listener = new TextWriterTraceListener(text);
            // Trace.Listeners is process-wide, so everything written to trace while the action
            // runs reaches this listener.
            Trace.Listeners.Add(listener);
            try
            {
                anAction();
            }
            finally
            {
                // The listener is removed in finally so that a failing action does not leave it
                // attached for later tests.
                Trace.Listeners.Remove(listener);
            }
            // Splitting on '\n' and trimming '\r' handles both line endings. Filtering on the mark
            // drops lines that other code traced meanwhile.
            return text.ToString().Split('\n').Where(l => l.Contains(theMark)).Select(l => l.TrimEnd('\r')).ToArray();
        }

        [Fact]
        public void FileLoggerCreatesItsFolderAndWritesEntriesAtItsThreshold()
        {
            // The "sub" folder does not exist yet, so the logger has to create the whole path
            // before its first write.
            var file = Path.Combine(theFolder, "sub", "file.log");
            // The message-only formatter makes each written line exactly the entry's message,
            // which the later comparison depends on.
            var logger = new FileLogger(file) { Formatter = new LogEntryMessageOnlyFormatter() };

            LogBelowAndAbove(logger);
            logger.Log(Entry(LogSeverity.Error, "again"));

            // The Info entry is absent. The Error entry written after LogBelowAndAbove appears
            // because the Warning threshold is still in force.
            Assert.Equal(new[] { theMark + "above", theMark + "again" }, File.ReadAllLines(file));
            // This logger's path is the existing folder itself, so nothing can be written there;
            // Log reports that with false rather than throwing.
            Assert.False(new FileLogger(theFolder).Log(Entry(LogSeverity.Error, "unwritable")));
        }

        [Fact]
        public void FileLoggerDetailsWriteToTheFileNamed()
        {
            // The folder and file name are joined into the path that details.Logger writes to.
            var details = new FileLoggerDetails("file", new TraceLogger(), theFolder, "details.log", LoggerType.File);
            // A formatter set on the details after construction still governs what the logger
            // writes.
            details.Formatter = new LogEntryMessageOnlyFormatter();

            details.Logger.Log(Entry(LogSeverity.Info, "one"));

            Assert.Equal(new[] { theMark + "one" }, File.ReadAllLines(Path.Combine(theFolder, "details.log")));
        }

        [Fact]
        public void TraceLoggerWritesEntriesAtItsThresholdUnderTheirCategory()
        {
            var logger = new TraceLogger { Formatter = new LogEntryMessageOnlyFormatter() };

            var lines = TracedLines(() =>
            {
                LogBelowAndAbove(logger);
                var entry = Entry(LogSeverity.Error, "categorised");
                // With a category the traced line reads "Net: " followed by the message; without
                // one it is the bare message.
                entry.Category = "Net";
                logger.Log(entry);
            });

            Assert.Equal(new[] { theMark + "above", "Net: " + theMark + "categorised" }, lines);
        }

        [Fact]
        public void DebugLoggerWritesEntriesAtItsThresholdToTheDebugOutput()
        {
            var logger = new DebugLogger { Formatter = new LogEntryMessageOnlyFormatter() };

            // Debug output is expected to reach the same listeners that TracedLines attaches.
            var lines = TracedLines(() => LogBelowAndAbove(logger));

            Assert.Equal(new[] { theMark + "above" }, lines);
        }

        [Fact]
        public void EventLogLoggerWritesEntriesAtItsThresholdWithTheirEntryType()
        {
            // Needs MONO_EVENTLOG_TYPE=local:<folder> under Mono; the default null event log keeps nothing.
            var eventLog = new EventLog("Application", ".", "EvteNexTests");
            // No formatter is set here. The assertion below expects each stored message, once
            // trimmed, to be the mark followed by the entry text.
            var logger = new EventLogLogger(eventLog);

            LogBelowAndAbove(logger);
            // A Fatal entry is stored with the Error entry type, as the expected "Error fatal"
            // shows.
            logger.Log(Entry(LogSeverity.Fatal, "fatal"));

            // Trim removes surrounding whitespace, and Substring strips the mark to leave only the
            // text.
            var written = eventLog.Entries.Cast<EventLogEntry>().Where(e => e.Message.Contains(theMark))
                                  .Select(e => e.EntryType + " " + e.Message.Trim().Substring(theMark.Length));
            Assert.Equal(new[] { "Warning above", "Error fatal" }, written);
        }

        [Fact]
        public void DelegatableLoggerHandsTheFormattedEntryToItsDelegateAtItsThreshold()
        {
            var lines = new List<string>();
            // This delegate takes the formatted string, whereas the composite test below uses
            // delegates that take the LogEntry itself.
            var logger = new DelegatableLogger(s => { lines.Add(s); return true; }) { Formatter = new LogEntryMessageOnlyFormatter() };

            LogBelowAndAbove(logger);

            Assert.Equal(new[] { theMark + "above" }, lines);
        }

        [Fact]
        public void CompositeLoggerFansOutEntriesAtItsThresholdToEveryLogger()
        {
            var first = new List<LogEntry>();
            var second = new List<LogEntry>();
            var composite = new CompositeLogger();
            composite.AddLogger("first", new DelegatableLogger(e => { first.Add(e); return true; }));
            // This logger returns false, yet the composite still delivers to it and to the first
            // logger.
            composite.AddLogger("second", new DelegatableLogger(e => { second.Add(e); return false; }));
            // The explicit parameter type selects the LogEntry overload, because a body that only
            // throws gives the compiler no way to choose. The Fatal threshold keeps a Warning
            // entry away from this logger, so it never throws during the test.
            composite.AddLogger("strict", new DelegatableLogger((LogEntry e) => { throw new InvalidOperationException(); }) { SeverityThreshold = LogSeverity.Fatal });

            LogBelowAndAbove(composite);

            Assert.Equal(theMark + "above", first.Single().Message);
            Assert.Equal(theMark + "above", second.Single().Message);
        }

        [Fact]
        public void LogServiceReachesTheRegisteredLoggersUntilRemoved()
        {
            var entries = new List<LogEntry>();
            // LogService is static and shared by every test, so the name embeds the mark to stay
            // unique.
            var name = "test-" + theMark;
            // The delegate filters on the mark because other code may log through the service
            // while this test runs.
            LogService.AddLogger(name, new DelegatableLogger(e => { if (e.Message.Contains(theMark)) entries.Add(e); return true; }));
            try
            {
                LogService.Warning(theMark);
                LogService.Error(new InvalidOperationException(theMark));
            }
            finally
            {
                // The logger is removed in finally so that it cannot keep collecting entries after
                // the test.
                LogService.RemoveLogger(name);
            }
            // This Fatal entry is logged after removal and must not arrive, which leaves only the
            // Warning and Error entries.
            LogService.Fatal(theMark);

            Assert.Equal(new[] { LogSeverity.Warning, LogSeverity.Error }, entries.Select(e => e.Severity).ToArray());
            Assert.Equal(theMark, entries[0].Message);
            // An exception's message is recorded in the form "type name: message".
            Assert.StartsWith("System.InvalidOperationException: " + theMark, entries[1].Message);
        }

        [Fact]
        public void StandardFormatterGivesApplicationCategorySeverityDateAndMessage()
        {
            // Application and Category are set so that every part of the standard format appears.
            var entry = new LogEntry(LogSeverity.Warning, "up") { Application = "App", Category = "Net", Date = new DateTime(2024, 5, 6, 7, 8, 9) };
            // FormatString controls only how the date is written.
            var formatter = new LogEntryStandardFormatter { FormatString = "yyyy-MM-dd" };

            // The expected parts in order are "[Application]", "{Category}", "<SEVERITY>" in upper
            // case, the date and the message. Note that there is no space between "--" and "<".
            Assert.Equal("[App] -- {Net} --<WARNING> -- 2024-05-06 -- up", formatter.AsString(entry));
            // Without Application and Category, their parts and separators are left out entirely.
            Assert.Equal("<INFO> -- 2024-05-06 -- up", formatter.AsString(new LogEntry(LogSeverity.Info, "up") { Date = entry.Date }));
        }

        [Fact]
        public void CustomFormatterPutsThePaddedSeverityFirstAndTheDateWithMilliseconds()
        {
            // The last argument is 5 milliseconds.
            var date = new DateTime(2024, 5, 6, 7, 8, 9, 5);
            var entry = new LogEntry(LogSeverity.Info, "up") { Application = "App", Category = "Net", Date = date };

            // The severity is right-aligned within 9 characters, so "INFO" gets 5 leading spaces.
            // The date uses the culture's long date and long time strings, and the milliseconds
            // follow as ".5", not padded to three digits.
            Assert.Equal("<     INFO> [App] -- {Net} -- " + date.ToLongDateString() + " " + date.ToLongTimeString() + ".5 -- up",
                         new CustomLogEntryFormatter().AsString(entry));
        }
    }
}
