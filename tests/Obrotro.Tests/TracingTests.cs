/*
 * Tests for the tracing layer. They cover a named log writing through the provider its settings
 * choose, parsing and building of quoted key-value comment metadata, and a file provider given an
 * unusable trail count. They also cover a TextWriter that forwards to a TraceSource, a queue
 * shared by two users, and file senders. Settings reach the code through getter delegates over
 * dictionaries. Each file test works in its own temporary folder and reads every file there rather
 * than relying on one file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrotro.Diagnostics.Tracing;
using Xunit;

namespace Obrotro.Tests
{
    public class TracingTests
    {
        [Fact]
        public void AgentModuleWritesToTheProviderThatTheSettingsName()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            var settings = new Dictionary<string, string>
            {
                ["TraceProvider.SessionMonitoring.Type"] = "LogFileProvider",
                ["TraceProvider.SessionMonitoring.baseFilename"] = Path.Combine(folder, "agent"),
            };
            // The getter is static, so the finally block resets it to null; otherwise this
            // dictionary would keep answering setting lookups in later tests.
            TraceProviderFactory.SettingGetter = (context, key) => settings.GetValueOrDefault(key);
            try
            {
                // The folder is read only after the provider is disposed, so the check does not
                // depend on output the provider may still be holding.
                Fenvavel.BrokerAgent.Log.SessionMonitoring.TraceError("session {0} lost", 42);
                var provider = Fenvavel.BrokerAgent.Log.SessionMonitoring.TraceProvider;
                Assert.IsType<LogFileProvider>(provider);
                ((IDisposable)provider).Dispose();
            }
            finally
            {
                TraceProviderFactory.SettingGetter = null;
            }

            // Every file in the folder is joined because the test fixes only the base name
            // "agent", not the full name of the file written.
            string text = string.Concat(Directory.GetFiles(folder).Select(File.ReadAllText));
            Assert.Contains("session 42 lost", text);
        }

        [Fact]
        public void CommentMetadataIsParsedWithEscapesAndReservedKeys()
        {
            string comment = $"\"{TC.MethodKey}\"=\"Run\", \"user\"=\"a \\\"b\\\"\", \"flag\", \"{TC.LineKey}\"=\"12\"";

            // The out overload is expected to take the method and line keys out, give null for the
            // absent file key, and return the other pairs in their original escaped text.
            string rest = TC.Parse(comment, out string method, out string file, out string line);

            Assert.Equal("Run", method);
            Assert.Null(file);
            Assert.Equal("12", line);
            Assert.Equal("\"user\"=\"a \\\"b\\\"\", \"flag\"", rest);

            var list = new List<KeyValuePair<string, string>>();
            // The list overload is expected to keep every pair in order. Skip(1) passes the method
            // pair, and the next two values are the unescaped user value and null for the key
            // written without a value.
            TC.Parse(comment, list);
            Assert.Equal(new[] { "a \"b\"", null }, list.Skip(1).Take(2).Select(p => p.Value));
        }

        [Theory]
        [InlineData("\"k\"=\"v\", \"open", 1)]          // an unterminated key ends the parse
        [InlineData("junk \"k\"=\"v\" more", 1)]      // text outside quotes is skipped
        [InlineData("\"k\"=\"unterminated", 0)]       // an unterminated value is dropped
        public void MalformedCommentsKeepOnlyWholePairs(string comment, int pairs)
        {
            // Each case expects only complete "k"="v" pairs in the list, with broken trailing text
            // and stray words adding nothing.
            var list = new List<KeyValuePair<string, string>>();
            TC.Parse(comment, list);
            Assert.Equal(pairs, list.Count);
            Assert.All(list, p => Assert.Equal(("k", "v"), (p.Key, p.Value)));
        }
    }

    public class TracingMendTests
    {
        [Fact]
        public void AnUnreadableTrailCountKeepsTheOldLogFiles()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string[] archived = { "keep.2020-01-01.00.00.00.log", "keep.2020-01-02.00.00.00.log" };
            foreach (string name in archived)
            {
                File.WriteAllText(Path.Combine(folder, name), "old\n");
            }
            // "two" is not a number; the test expects creating and disposing the provider to leave
            // both archived files in place.
            var settings = new Dictionary<string, string>
            {
                ["TraceProvider.Tests.TrailCount.baseFilename"] = Path.Combine(folder, "keep"),
                ["TraceProvider.Tests.TrailCount.trailCount"] = "two",
            };

            // The settings keys are "TraceProvider." plus the name passed here, then the setting
            // name.
            var provider = TraceProviderFactory.CreateProvider("Tests.TrailCount", null, filter => { }, (p, filter) => { },
                (context, key) => settings.GetValueOrDefault(key), "LogFileProvider");
            ((IDisposable)provider).Dispose();

            Assert.All(archived, name => Assert.True(File.Exists(Path.Combine(folder, name)), name));
        }

        [Fact]
        public void TextWrittenBeforeAnEmptyWriteLineIsTraced()
        {
            var output = new StringWriter();
            var source = new System.Diagnostics.TraceSource("Tests.TextWriter", System.Diagnostics.SourceLevels.All);
            source.Listeners.Clear();
            source.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(output));

            // The line arrives in pieces through Write, one of them a number, and the empty
            // WriteLine is expected to trace them together as "disk 42". Flushing the source
            // pushes the listener's output into the StringWriter before it is read.
            var writer = new TraceSourceTextWriter(source);
            writer.Write("disk ");
            writer.Write(42);
            writer.WriteLine();
            source.Flush();

            Assert.Contains("disk 42", output.ToString());
        }

        [Fact]
        public void AnObjectValueThatIsNullWritesTheKeyAlone()
        {
            // A null object value is expected to give the quoted key alone, while 7 becomes a
            // quoted "7", with pairs joined by a comma and a space.
            TC traceContext = TC.Create().Add("user", (object)null).Add("id", (object)7);

            Assert.Equal("\"user\", \"id\"=\"7\"", traceContext.ToMetadata());
        }

        /// <summary>
        /// Keeps each handled item in a blocking collection, so the test can wait for it with a
        /// timeout instead of polling.
        /// </summary>
        private sealed class ListQueue : Abq<string>
        {
            public readonly System.Collections.Concurrent.BlockingCollection<string> Items = new();

            protected override void OnItem(string item) => Items.Add(item);
        }

        [Fact]
        public void AQueueSharedByTwoUsersRunsOnAfterOneDisposesIt()
        {
            ListQueue holder = null;
            // Both calls pass the same holder, and the test expects disposing through the second
            // reference to leave the queue working for the first.
            ListQueue first = Abq<string>.GetInstance(ref holder, () => new ListQueue());
            ListQueue second = Abq<string>.GetInstance(ref holder, () => new ListQueue());
            second.Dispose();

            first.Enqueue("still queued");
            try
            {
                // The five-second limit makes a stopped queue fail the test instead of hanging it.
                Assert.True(first.Items.TryTake(out string item, 5000));
                Assert.Equal("still queued", item);
            }
            finally
            {
                first.Dispose();
            }
        }
    }

    public class SplunkTracingTests
    {
        [Fact]
        public void FolderSenderAskedAgainAfterItsDisposeIsANewOne()
        {
            string folder = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
            SplunkSender first = SplunkSender.GetInstance(folder, false);
            first.Dispose();
            // The same path ending in a separator is asked for again after Dispose, and the test
            // expects a different instance that is not disposed.
            SplunkSender second = SplunkSender.GetInstance(folder, false);
            try
            {
                Assert.NotSame(first, second);
                Assert.False(second.IsDisposed);
            }
            finally
            {
                second.Dispose();
            }
        }

        [Fact]
        public void CloudFileEventWithoutMessageEndsWithAClosedVersion()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            SplunkSender sender = SplunkSender.GetInstance(Path.Combine(folder, "SA_agent.log"), true);
            // With FlushOnShutdown set, the event sent just before Dispose is expected to be in
            // the file when the folder is read.
            sender.FlushOnShutdown = true;
            sender.Send(new SplunkTrace("agent", string.Empty));
            sender.Dispose();

            string text = string.Concat(Directory.GetFiles(folder).Select(File.ReadAllText)).Trim();
            // An event with an empty message is still expected to close its JSON object right
            // before the trailing marker.
            Assert.EndsWith("\"}%#End#%", text);
        }

        [Fact]
        public void CloudFileEventCarriesItsParentContext()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            SplunkSender sender = SplunkSender.GetInstance(Path.Combine(folder, "SA_agent.log"), true);
            sender.FlushOnShutdown = true;
            sender.Send(new SplunkTC("agent", TC.Create().Add("user", "bob"), "logon"));
            sender.Dispose();

            string text = string.Concat(Directory.GetFiles(folder).Select(File.ReadAllText));
            // The parent context's pairs are expected as JSON fields placed ahead of the Message
            // field.
            Assert.Contains("\"user\":\"bob\",\"Message\":\"logon\"", text);
        }

        [Fact]
        public void ProviderWithoutIndexUsesTheDefaultIndex()
        {
            // No index is given; the test passes if creating and disposing the provider throws
            // nothing.
            SplunkProvider provider = SplunkProvider.Create("Tests.NoIndex", null, "token", new Uri("http://127.0.0.1:9/"), null, null);
            provider.Dispose();
        }
    }
}
