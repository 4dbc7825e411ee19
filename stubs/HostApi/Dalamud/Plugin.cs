// Stands in for Dalamud's plugin contract: IDalamudPlugin, IDalamudPluginInterface and IPluginConfiguration.
using Dalamud.Interface;
using Dalamud.Plugin.Ipc;

namespace Dalamud.Plugin
{
    public interface IDalamudPlugin : IDisposable
    {
    }

    public interface IDalamudPluginInterface
    {
        DirectoryInfo ConfigDirectory { get; }
        FileInfo AssemblyLocation { get; }
        IUiBuilder UiBuilder { get; }
        Dalamud.Configuration.IPluginConfiguration? GetPluginConfig();
        void SavePluginConfig(Dalamud.Configuration.IPluginConfiguration? config);
        ICallGateProvider<TRet> GetIpcProvider<TRet>(string name);
        ICallGateProvider<T1, TRet> GetIpcProvider<T1, TRet>(string name);
        ICallGateSubscriber<TRet> GetIpcSubscriber<TRet>(string name);
        ICallGateSubscriber<T1, TRet> GetIpcSubscriber<T1, TRet>(string name);
    }
}

namespace Dalamud.Configuration
{
    public interface IPluginConfiguration
    {
        int Version { get; set; }
    }
}
