/*
 * Advertises the service over DNS-SD through dnsapi, and keeps the native memory alive until the
 * request that uses it is finished. Register builds a service instance, places a register request
 * in unmanaged memory, and starts the registration. Completion arrives on one static callback,
 * which finds the advertiser through an id kept in Live. Dispose starts deregistration and leaves
 * the freeing to that callback when the call is pending, or frees at once otherwise. Release drops
 * the Live entry and frees the request and the instance.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using DuoDisplay.Core.Net;
using DuoDisplay.Core.Protocol;

namespace DuoDisplay.Windows.Net;

/// <summary>
/// Windows 자체 DNS-SD API(dnsapi.dll, Windows 10 1809 이상)로 이 PC를 Bonjour 서비스로 알린다.
/// 등록은 비동기로 끝나고, 나중에 실패하면 Failed로 알린다.
/// </summary>
internal sealed class BonjourAdvertiser : IDisposable
{
    private const uint RequestVersion1 = 1;          // DNS_QUERY_REQUEST_VERSION1
    private const int RequestPending = 9506;         // DNS_REQUEST_PENDING

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void RegisterComplete(uint status, nint context, nint instance);

    // One callback for every advertiser, alive for the whole process; the context names the advertiser.
    private static readonly RegisterComplete Completed = OnCompleted;
    /// <summary>
    /// Maps each context id to its advertiser; the entry keeps the object reachable while a native
    /// callback may still arrive.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, BonjourAdvertiser> Live = new();
    private static long nextId;

    /// <summary>
    /// Ids come from a counter, so the context handed to native code is a plain number that needs
    /// no pinning.
    /// </summary>
    private readonly nint id = (nint)Interlocked.Increment(ref nextId);
    private nint instance;
    private nint request;
    private volatile bool disposed;

    public event Action<string>? Failed;

    public void Register(string name, ushort port)
    {
        var serviceName = $"{BonjourName.Sanitize(name)}.{DuoProtocol.ServiceType}.local";
        // The host name is this machine under .local; no addresses and no properties are passed.
        instance = DnsServiceConstructInstance(serviceName, $"{Environment.MachineName}.local", 0, 0, port, 0, 0, 0, 0, 0);
        if (instance == 0) throw new Win32Exception(Marshal.GetLastPInvokeError());

        // The request stays in unmanaged memory because the same pointer is later given to
        // DnsServiceDeRegister, and it is freed only in Release.
        request = Marshal.AllocHGlobal(Marshal.SizeOf<RegisterRequest>());
        Marshal.StructureToPtr(new RegisterRequest
        {
            Version = RequestVersion1,
            ServiceInstance = instance,
            CompletionCallback = Marshal.GetFunctionPointerForDelegate(Completed),
            Context = id,
        }, request, false);
        // Added before the call, so a callback that fires at once still finds this advertiser.
        Live[id] = this;
        var status = DnsServiceRegister(request, 0);
        // Only a pending status means the registration was accepted; any other status frees
        // everything and is thrown with its code.
        if (status != RequestPending)
        {
            Release();
            throw new Win32Exception(status);
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The deregistration completes through the same callback, which then frees what it used.
        if (request == 0 || DnsServiceDeRegister(request, 0) != RequestPending) Release();
    }

    private static void OnCompleted(uint status, nint context, nint registered)
    {
        Live.TryGetValue(context, out var advertiser);
        // A registered instance the callback passes that differs from the one this advertiser
        // holds is freed here, and so is one for an unknown context.
        if (registered != 0 && registered != advertiser?.instance) DnsServiceFreeInstance(registered);
        if (advertiser is null) return;
        // After Dispose, the callback that finishes either request frees the memory.
        if (advertiser.disposed)
            advertiser.Release();
        else if (status != 0)
            advertiser.Failed?.Invoke($"Bonjour 알림을 등록하지 못했어요 ({status})");
    }

    private void Release()
    {
        // Once the entry and both pointers are gone, a further Release does nothing.
        if (!Live.TryRemove(id, out _) && request == 0 && instance == 0) return;
        if (request != 0) Marshal.FreeHGlobal(request);
        if (instance != 0) DnsServiceFreeInstance(instance);
        request = instance = 0;
    }

    /// <summary>
    /// Field order and widths mirror the native request struct; fields not set in Register stay
    /// zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RegisterRequest
    {
        public uint Version;
        public uint InterfaceIndex;
        public nint ServiceInstance;
        public nint CompletionCallback;
        public nint Context;
        public nint Credentials;
        public int UnicastEnabled;
    }

    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint DnsServiceConstructInstance(string serviceName, string hostName, nint ip4, nint ip6,
        ushort port, ushort priority, ushort weight, uint propertiesCount, nint keys, nint values);

    [DllImport("dnsapi.dll")]
    private static extern int DnsServiceRegister(nint request, nint cancel);

    [DllImport("dnsapi.dll")]
    private static extern int DnsServiceDeRegister(nint request, nint cancel);

    [DllImport("dnsapi.dll")]
    private static extern void DnsServiceFreeInstance(nint instance);
}
