/*
 * Tracks whether the machine reports any network as available and picks free loopback TCP ports by
 * briefly binding a listener. FlowNetworkStatus caches the online flag under one lock. The first
 * read of IsOnline probes the OS and subscribes to its availability event. After that, the event
 * and Refresh both update the flag through Set, which raises Changed only when the value flips.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DorraTra.Core.Logging;
using DorraTra.Core.Net.Http;

namespace DorraTra.Core.Net;

public static class FlowNetworkStatus
{
    private static readonly object _sync = new();
    private static bool _online;
    /// <summary>
    /// Reset to false when subscribing fails, so the next IsOnline read probes and tries to
    /// subscribe again.
    /// </summary>
    private static bool _hooked;

    public static event Action<bool>? Changed;

    public static bool IsOnline
    {
        get
        {
            EnsureHooked();
            lock (_sync)
            {
                return _online;
            }
        }
    }

    /// <summary>
    /// Probes synchronously and raises Changed only if the result differs from the cached flag.
    /// </summary>
    public static void Refresh() => Set(Probe());

    private static void EnsureHooked()
    {
        lock (_sync)
        {
            if (_hooked)
            {
                return;
            }

            _hooked = true;
            _online = Probe();
            try
            {
                NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
            }
            catch (Exception ex)
            {
                DiagLog.Warn("FlowNetworkStatus", "변경 이벤트 구독 실패: " + ex.Message);
                _hooked = false;
            }
        }
    }

    private static void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        => Set(e.IsAvailable);

    private static void Set(bool value)
    {
        bool changed;
        lock (_sync)
        {
            changed = _online != value;
            _online = value;
        }

        // Changed is raised after the lock is released, so a slow or re-entrant handler doesn't
        // hold up other readers.
        if (!changed)
        {
            return;
        }

        try
        {
            Changed?.Invoke(value);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("FlowNetworkStatus", "구독자 예외: " + ex.Message);
        }
    }

    private static bool Probe()
    {
        try
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
        catch (Exception ex)
        {
            DiagLog.Warn("FlowNetworkStatus", "조회 실패, 온라인으로 간주: " + ex.Message);
            // When the probe itself fails, the machine is treated as online.
            return true;
        }
    }
}

public static class PortPicker
{
    
    public static bool IsFree(int port)
    {
        // Port 0 is excluded because binding it would let the OS choose any port instead of
        // testing this one.
        if (port <= 0 || port > 65535)
        {
            return false;
        }

        TcpListener? probe = null;
        try
        {
            probe = new TcpListener(IPAddress.Loopback, port);
            probe.Start();
            return true;
        }
        catch (SocketException)
        {
            
            // A bind failure, for example because the port is already in use, means the port is
            // not free.
            return false;
        }
        finally
        {
            try { probe?.Stop(); } catch (SocketException) { }
        }
    }

    /// <summary>
    /// Binding port 0 makes the OS assign an unused port, which is read and then released before
    /// returning, so the caller must bind it again.
    /// </summary>
    public static int FindFree()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try
        {
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        finally
        {
            probe.Stop();
        }
    }
}
