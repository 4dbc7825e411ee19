// Stands in for Dalamud's IPC call gates: an in-process registry of delegates by gate name.
using Dalamud.Plugin.Ipc.Exceptions;

namespace Dalamud.Plugin.Ipc.Exceptions
{
    public class IpcError(string message) : Exception(message);

    public sealed class IpcNotReadyError(string name) : IpcError($"IPC method {name} was not registered yet");
}

namespace Dalamud.Plugin.Ipc
{
    /// <summary>The host's gates by name; one instance per host. Registering null unregisters.</summary>
    public sealed class CallGateRegistry
    {
        private readonly Dictionary<string, Delegate> _gates = new();

        public void Register(string name, Delegate? fn)
        {
            lock (_gates)
            {
                if (fn == null)
                    _gates.Remove(name);
                else
                    _gates[name] = fn;
            }
        }

        public Delegate? Get(string name)
        {
            lock (_gates)
                return _gates.GetValueOrDefault(name);
        }

        internal Delegate Require(string name) => Get(name) ?? throw new IpcNotReadyError(name);
    }

    public interface ICallGateProvider<TRet>
    {
        void RegisterFunc(Func<TRet> func);
        void UnregisterFunc();
    }

    public interface ICallGateProvider<T1, TRet>
    {
        void RegisterFunc(Func<T1, TRet> func);
        void RegisterAction(Action<T1> action);
        void UnregisterFunc();
        void UnregisterAction();
    }

    public interface ICallGateSubscriber<TRet>
    {
        TRet InvokeFunc();
        void InvokeAction();
    }

    public interface ICallGateSubscriber<T1, TRet>
    {
        TRet InvokeFunc(T1 arg);
        void InvokeAction(T1 arg);
    }

    /// <summary>A named gate over the registry, for both sides (provider and subscriber).</summary>
    public sealed class CallGate<TRet>(CallGateRegistry registry, string name) : ICallGateProvider<TRet>, ICallGateSubscriber<TRet>
    {
        public void RegisterFunc(Func<TRet> func) => registry.Register(name, func);
        public void UnregisterFunc() => registry.Register(name, null);

        public TRet InvokeFunc() => registry.Require(name) is Func<TRet> f ? f() : (TRet)registry.Require(name).DynamicInvoke()!;

        public void InvokeAction()
        {
            if (registry.Require(name) is Action a)
                a();
            else
                registry.Require(name).DynamicInvoke();
        }
    }

    public sealed class CallGate<T1, TRet>(CallGateRegistry registry, string name) : ICallGateProvider<T1, TRet>, ICallGateSubscriber<T1, TRet>
    {
        public void RegisterFunc(Func<T1, TRet> func) => registry.Register(name, func);
        public void RegisterAction(Action<T1> action) => registry.Register(name, action);
        public void UnregisterFunc() => registry.Register(name, null);
        public void UnregisterAction() => registry.Register(name, null);

        public TRet InvokeFunc(T1 arg) => registry.Require(name) is Func<T1, TRet> f ? f(arg) : (TRet)registry.Require(name).DynamicInvoke(arg)!;

        public void InvokeAction(T1 arg)
        {
            switch (registry.Require(name))
            {
                case Action<T1> a: a(arg); break;
                case Func<T1, TRet> f: f(arg); break;
                case var d: d.DynamicInvoke(arg); break;
            }
        }
    }
}
