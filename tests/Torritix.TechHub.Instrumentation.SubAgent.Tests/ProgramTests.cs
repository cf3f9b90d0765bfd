/*
 * Checks the sub-agent in two ways. The first test is end to end: it launches the built Program
 * under dotnet, reads stdout until the ready line, sends SIGTERM, and expects exit code 0 plus a
 * thread-count line that appears once on the console and also in the log file. The second test
 * invokes the private static SetMinThreadCount through reflection, with a RecordingLog that
 * captures its warnings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Xunit;

namespace Torritix.TechHub.Instrumentation.SubAgent.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void AgentRaisesMinThreadsRunsAndExitsCleanlyOnSigterm()
        {
            var startInfo = new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\"") { RedirectStandardOutput = true };
            using var agent = Process.Start(startInfo);
            var output = new List<string>();
            string line;
            // Stops at the first line ending in " running" or at end of stream; that ready line is
            // not stored, so output holds only what was printed before it.
            while ((line = agent.StandardOutput.ReadLine()) != null && !line.EndsWith(" running"))
            {
                output.Add(line);
            }

            // Relies on a kill executable on the path, so this test needs a POSIX-like host.
            Process.Start("kill", $"-TERM {agent.Id}").WaitForExit();
            // Waits at most 10 seconds; WaitForExit returns false if the process is still running
            // then.
            Assert.True(agent.WaitForExit(10000));
            Assert.Equal(0, agent.ExitCode);
            var logged = Assert.Single(output, text => text.EndsWith("INST_AGT Successfully set the minimum thread count to 80"));
            var logFile = Path.Combine(KnownFolders.Logs, "DTP.Instrumentation.SubAgent", "DTP.Instrumentation.SubAgent.log");
            Assert.Contains(logged, File.ReadAllLines(logFile));
        }

        [Theory]
        [InlineData(true, "must be less than the current max threads")]
        [InlineData(false, "must be greater than or equal to the number of logical processors")]
        public void SetMinThreadCountOnlyWarnsWhenValueIsOutOfBounds(bool atMaxThreads, string reason)
        {
            ThreadPool.GetMaxThreads(out var maxWorkerThreads, out _);
            var log = new RecordingLog();
            var setMinThreadCount = typeof(Program).GetMethod("SetMinThreadCount", BindingFlags.NonPublic | BindingFlags.Static);
            // True passes the current max worker count itself; false passes one below the
            // processor count, for example 7 on an 8-processor machine.
            setMinThreadCount.Invoke(null, new object[] { atMaxThreads ? maxWorkerThreads : Environment.ProcessorCount - 1, log });
            // Exactly one warning must be recorded, and it must contain the expected reason.
            Assert.Contains(reason, Assert.Single(log.Warnings));
        }

        private class RecordingLog : ILog
        {
            public List<string> Warnings { get; } = new List<string>();

            public void Warning(string message) => Warnings.Add(message);
        }
    }
}
