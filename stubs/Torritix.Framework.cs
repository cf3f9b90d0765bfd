// Stand-in for the Torritix client framework and unified agent (the maker's own): only what Program.cs uses.
// It loads no plugins and checks no elevation, signatures or certificates; those values are plain data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Torritix.Client.Framework.Interfaces;
using Torritix.UnifiedAgent.Common;

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
        ILog CreateLogger(string name);

        void RegisterForShutdown();

        void Run();
    }

    public interface ILog
    {
        void Warning(string message);
    }
}

namespace Torritix.Client.Framework.Common
{
    public static class KnownFolders
    {
        public static string Logs => Path.Combine(Path.GetTempPath(), "Torritix", "Logs");
    }
}

namespace Torritix.Client.Framework.Agent
{
    public class Agent : IAgent, IDisposable
    {
        private readonly UnifiedAgentConfig configuration;
        private readonly ManualResetEventSlim shutdown = new ManualResetEventSlim();
        private PosixSignalRegistration[] signalRegistrations = Array.Empty<PosixSignalRegistration>();

        public Agent(UnifiedAgentConfig configuration)
        {
            this.configuration = configuration;
        }

        public ILog CreateLogger(string name)
        {
            Directory.CreateDirectory(configuration.LogDirectory);
            return new FileLog(name, Path.Combine(configuration.LogDirectory, $"{configuration.LogPrefixName}.log"));
        }

        public void RegisterForShutdown()
        {
            signalRegistrations = Array.ConvertAll(new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM }, signal => PosixSignalRegistration.Create(signal, context =>
            {
                context.Cancel = true;
                shutdown.Set();
            }));
        }

        public void Run()
        {
            Console.WriteLine($"{configuration.ProductName} {configuration.ProductVersion} running");
            shutdown.Wait();
        }

        public void Dispose()
        {
            Array.ForEach(signalRegistrations, registration => registration.Dispose());
            shutdown.Dispose();
        }

        private class FileLog(string name, string path) : ILog
        {
            public void Warning(string message)
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} WARNING {name} {message}";
                Console.WriteLine(line);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
    }
}

namespace Torritix.UnifiedAgent.Common
{
    public enum PluginValidationSchema
    {
        Torritix
    }

    public class UnifiedAgentConfig
    {
        public UnifiedAgentConfig(Guid uniqueAgentGuid, Guid userProcessMutexGuid)
        {
        }

        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string ServiceName { get; set; }
        public string LogPrefixName { get; set; }
        public string LogDirectory { get; set; }
        public string AgentDataDirectory { get; set; }
        public string[] PluginWildcards { get; set; }
        public bool AllowUnelevatedExecution { get; set; }
        public PluginValidationSchema PluginValidationSchema { get; set; }
        public string[] CertificateStores { get; set; }
        public string[] ValidCertificateHashes { get; set; }
        public List<Guid> PluginsToPublish { get; set; }
    }
}

namespace Torritix.TechHub.Common
{
    public static class CommonValues
    {
        public const string TorritixTrustCertificateStore = "TorritixTrust";
        public static readonly string[] ValidCertificateHashes = new string[0];
    }
}

namespace Torritix.TechHub.Metadata
{
    public static class PluginInformation
    {
        public static class Instrumentation
        {
            public static class CollectionManager
            {
                public static readonly Guid Guid = new Guid("b23f7bd2-c9c8-4324-aba2-cc7e4e6babee");
            }

            public static class ClientRequestHandler
            {
                public static readonly Guid Guid = new Guid("7f385976-a1a5-40dd-bd53-4a5496f0f70e");
            }

            public static class UserProcessProxy
            {
                public static readonly Guid Guid = new Guid("580590a0-da04-45d2-877c-5875e032ed78");
            }
        }

        public static class Commodity
        {
            public static class CommodityManager
            {
                public static readonly Guid Guid = new Guid("89bf603c-ccf2-426e-8c5a-c4f5d3fd158d");
            }

            public static class ClientRequestHandler
            {
                public static readonly Guid Guid = new Guid("68d2084d-5f40-4bf9-98c3-202a210d4b8f");
            }
        }
    }
}

namespace Torritix.TechHub.Sdk.Common
{
    public static class SystemGlobalsPluginInfo
    {
        public static readonly Guid Guid = new Guid("3b557861-5f1d-4b28-af96-59db8017154d");
    }
}

namespace Torritix.TechHub.Sdk.ClientCoreExtensions
{
}
