// Stand-in for Valheim's ZRoutedRpc: named remote procedures routed by peer id. A call addressed to this
// peer or to Everybody runs the handlers registered here (sender = this peer); a call addressed to any
// other peer (or to Everybody) is handed to HostForward, the hook of a network layer, which delivers
// incoming calls back through HostDeliver.
using System.Collections.Generic;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public static System.Action<long, string, object[]> HostForward;
    public long m_id;
    // Handlers by the stable hash of the method name (src removes entries from it by reflection).
    readonly Dictionary<int, System.Delegate> m_functions = new Dictionary<int, System.Delegate>();

    public ZRoutedRpc(long id) { m_id = id; instance = this; }

    public void Register(string name, System.Action<long> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T>(string name, System.Action<long, T> f) { m_functions[name.GetStableHashCode()] = f; }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != m_id) HostForward?.Invoke(targetPeerID, methodName, parameters);
        if (targetPeerID == m_id || targetPeerID == Everybody) HostDeliver(m_id, methodName, parameters);
    }

    // Runs the handler registered for methodName as a call from sender.
    public void HostDeliver(long sender, string methodName, object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out System.Delegate f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = sender;
        // A package is read from its start by the receiver, as if it had crossed the network.
        for (int i = 0; i < parameters.Length; i++)
            args[i + 1] = parameters[i] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[i];
        try { f.DynamicInvoke(args); }
        catch (System.Exception e)
        {
            System.Console.WriteLine("[Error: ZRoutedRpc] " + methodName + ": " + (e is System.Reflection.TargetInvocationException t && t.InnerException != null ? t.InnerException : e));
        }
    }
}
