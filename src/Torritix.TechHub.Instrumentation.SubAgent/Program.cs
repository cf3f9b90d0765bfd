/*
 * Configures and starts an agent process: Main builds a UnifiedAgentConfig, creates the Agent,
 * raises the thread pool's minimum worker count, registers for shutdown, then runs the agent and
 * disposes it afterwards. The configuration lists the plugin file patterns to load, the plugin
 * GUIDs whose services are published, and the certificate store and hashes used to validate
 * plugins. SetMinThreadCount reads the pool's current limits and logs why it skips or whether it
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.ClientCoreExtensions;
using Torritix.TechHub.Sdk.Common;
using Torritix.UnifiedAgent.Common;

namespace Torritix.TechHub.Instrumentation.SubAgent
{
    internal class Program
    {
        private const string ProductName = "DTP.Instrumentation.SubAgent";
        private const string ServiceName = "DTP.Instrumentation.Service";
        /// <summary>
        /// Requested minimum worker thread count; it is applied only if it is below the pool's
        /// maximum and at least the logical processor count.
        /// </summary>
        private const int InstrumentationMinThreadCount = 80;

        private static readonly Guid UniqueAgentGuid = new Guid("{e651db2f-1d81-49fd-bdd1-de9a3e198cd1}");

        private static readonly Guid UserProcessMutexGuid = new Guid("{97c87f50-9d06-485e-a75c-af6e53bdc684}");

        private static void Main(string[] args)
        {
            // Logs and agent data both go to this per-product folder.
            var logDirectory = Path.Combine(KnownFolders.Logs, ProductName);

            IAgent agent = null;
            // The agent variable starts as null and is only assigned once this configuration has
            // been built.
            var configuration = new UnifiedAgentConfig(UniqueAgentGuid, UserProcessMutexGuid)
            {
                ProductName = ProductName, ProductVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion,
                ServiceName = ServiceName, LogPrefixName = ProductName, LogDirectory = logDirectory,
                AgentDataDirectory = logDirectory,
                PluginWildcards = new[] { "Torritix.Client.Framework.Plugin.*.dll", "Torritix.UnifiedAgent.*.dll",
                    // Plugins we want loaded in this process
                    "Torritix.TechHub.Instrumentation.CollectionManager.dll",
                    "Torritix.TechHub.Instrumentation.ClientRequestHandler.dll",
                    "Torritix.TechHub.Commodity.CommodityManager.dll",
                    "Torritix.TechHub.Commodity.ClientRequestHandler.dll",
                    "Torritix.TechHub.Plugins.SystemNotificationSupport.dll",
                    "Torritix.TechHub.Plugins.SystemGlobalsSupport.dll",
                    "Torritix.TechHub.Plugins.CommonPlatformServices.dll",
                    "Torritix.TechHub.Plugins.UserProcessProxy.dll"
                },
                AllowUnelevatedExecution = false, PluginValidationSchema = PluginValidationSchema.Torritix,
                CertificateStores = new[] { CommonValues.TorritixTrustCertificateStore }, ValidCertificateHashes = CommonValues.ValidCertificateHashes,
                PluginsToPublish = new List<Guid>
                {
                    // Publish services we want to be used in this process
                    PluginInformation.Instrumentation.CollectionManager.Guid,
                    PluginInformation.Instrumentation.ClientRequestHandler.Guid,
                    PluginInformation.Instrumentation.UserProcessProxy.Guid,
                    PluginInformation.Commodity.CommodityManager.Guid,
                    PluginInformation.Commodity.ClientRequestHandler.Guid,
                    SystemGlobalsPluginInfo.Guid
                }
            };

            // The agent is constructed outside the try block, so Dispose in the finally block only
            // runs once construction has succeeded.
            agent = new Agent(configuration);

            try
            {
                // The logger is created before the thread pool is adjusted so that a skipped or
                // failed change can be reported.
                var log = agent.CreateLogger("INST_AGT");
                // The pool is resized before Run, so the new minimum is already in place while the
                // agent runs.
                SetMinThreadCount(InstrumentationMinThreadCount, log);
                agent.RegisterForShutdown();
                agent.Run();
            }
            finally
            {
                (agent as IDisposable)?.Dispose();
            }
        }

        private static void SetMinThreadCount(int minThreadCount, ILog log)
        {
            var processorCount = Environment.ProcessorCount;
            // The completion port minimum is read only so it can be passed back unchanged.
            ThreadPool.GetMinThreads(out var minWorkerThreads, out var minCompletionPortThreads);
            ThreadPool.GetMaxThreads(out var maxWorkerThreads, out var maxCompletionPortThreads);

            // A request that is not below the current maximum is rejected rather than clamped. For
            // example, a request of 80 against a maximum of 32767 passes this check.
            if (minThreadCount >= maxWorkerThreads)
            {
                log.Warning($"{nameof(SetMinThreadCount)} ignored. Value {minThreadCount} must be less than the current max threads which is {maxWorkerThreads}");
                return;
            }

            // For example, on a 128-processor machine a request of 80 fails this check, so the
            // existing minimum is kept.
            if (minThreadCount < processorCount)
            {
                log.Warning($"{nameof(SetMinThreadCount)} ignored. Value {minThreadCount} must be greater than or equal to the number of logical processors which is {processorCount}");
                return;
            }

            // SetMinThreads returns false if the runtime rejects the values.
            var result = ThreadPool.SetMinThreads(minThreadCount, minCompletionPortThreads);

            // Both outcomes are logged at warning level.
            log.Warning($"{(result ? "Successfully" : "Failed to")} set the minimum thread count to {minThreadCount}");
        }
    }
}
