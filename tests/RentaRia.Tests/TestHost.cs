using System.Net;
using System.Net.Sockets;
using DalamudHost;
using Newtonsoft.Json;

namespace RentaRia.Tests;

/// <summary>Starts the host program's own class for a test.</summary>
internal static class TestHost
{
    public static readonly string Session = Path.Combine(AppContext.BaseDirectory, "sessions", "ifrit-sample.jsonl");

    /// <summary>
    /// A host whose plugin starts with this configuration (ImGui render mode unless set otherwise), its IINACT
    /// stand-in replaying <paramref name="session"/> (the sample fight unless given, none when empty) at speed 5 on a loopback port of its own.
    /// </summary>
    public static Host Start(Action<Configuration>? configure = null, string? configDir = null, string? session = null, params string[] args)
    {
        configDir ??= Directory.CreateTempSubdirectory("rentaria").FullName;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var config = new Configuration { EnableSpellBreakdown = true, WebSocketPort = ((IPEndPoint)listener.LocalEndpoint).Port };
        listener.Stop();
        configure?.Invoke(config);
        File.WriteAllText(Path.Combine(configDir, "RentaRia.json"), JsonConvert.SerializeObject(config, new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Objects,
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
        }));
        return new Host(["--config-dir", configDir, "--speed", "5", .. session == "" ? [] : new[] { "--session", session ?? Session }, .. args]);
    }

    public static Configuration Config(Host host) => ((Plugin)host.Plugin!).Configuration;
}
