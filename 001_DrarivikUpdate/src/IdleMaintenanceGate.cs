using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Text;

namespace Drarivik.Update;

/// <summary>
/// Per-directory, machine-wide gate shared by background maintenance and foreground updates.
/// </summary>
///
/// <remarks>
/// The gate is a named semaphore plus a named request event, both keyed by a hash of the
/// directory's canonical path, volume serial and file index. A background holder cancels
/// its own work when a foreground caller signals the request event; the foreground caller
/// keeps signalling and polling for at most 15 seconds before it gives up.
/// </remarks>
public static class IdleMaintenanceGate
{
  private static readonly TimeSpan ForegroundWait = TimeSpan.FromSeconds(15);

  private sealed class HeldGate(GateChannel gate) : IDisposable
  {
    private GateChannel? held = gate;

    public void Dispose()
    {
      // Exchange makes Dispose idempotent and race-free: only the first caller releases the
      // semaphore.
      GateChannel? owned = Interlocked.Exchange(ref held, null);
      if (owned is null) return;
      try { owned.Gate.Release(); }
      finally { owned.Dispose(); }
    }
  }

  /// <summary>Owns the named semaphore and request event for one directory identity.</summary>
  private sealed class GateChannel : IDisposable
  {
    internal GateChannel(string root)
    {
      if (!OperatingSystem.IsWindows())
        throw new PlatformNotSupportedException(StringTable.TextEntry637());
      string target = ExactIdentity(root);
      // Hashing the identity yields a fixed-length hex key usable in kernel object names whatever
      // the path length.
      string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(target)));
      string prefix = StringTable.TextEntry638() + key;
      // Initial and maximum count of 1 makes the semaphore a mutex that any thread may release.
      Gate = new Semaphore(1, 1, prefix + StringTable.TextEntry639());
      try
      {
        // AutoReset means one Set wakes one waiter and then clears, so repeated foreground signals
        // do not pile up.
        Request = new EventWaitHandle(false, EventResetMode.AutoReset,
                                      prefix + StringTable.TextEntry640());
      }
      catch
      {
        // Gate was already created; without this it would leak when the event fails.
        Gate.Dispose();
        throw;
      }
    }

    internal Semaphore Gate { get; }
    internal EventWaitHandle Request { get; }

    public void Dispose()
    {
      try { Request.Dispose(); }
      finally { Gate.Dispose(); }
    }
  }

  /// <summary>Background ownership that cancels its stop source once a foreground request arrives.</summary>
  private sealed class BackgroundHold : IDisposable
  {
    private readonly CancellationTokenSource ownedStop;
    private GateChannel? held;
    private RegisteredWaitHandle? registration;
    private readonly object sync = new();

    internal BackgroundHold(GateChannel held, CancellationTokenSource ownedStop)
    {
      this.held = held;
      this.ownedStop = ownedStop;
      registration = ThreadPool.RegisterWaitForSingleObject(
        held.Request, OnRequest, null, Timeout.Infinite,
        executeOnlyOnce: true);
    }

    private void RequestArrived()
    {
      lock (sync)
      {
        // After Dispose cleared the hold, a late callback must not cancel a source the caller may
        // reuse.
        if (held is null) return;
        try { ownedStop.Cancel(); }
        catch (ObjectDisposedException) { }
        catch (AggregateException) { }
      }
    }

    public void Dispose()
    {
      GateChannel gate;
      lock (sync)
      {
        if (held is not { } owned) return;
        held = null;
        // Unregistered inside the lock so no callback can start after held becomes null.
        registration?.Unregister(null);
        registration = null;
        gate = owned;
      }
      try { gate.Gate.Release(); }
      finally { gate.Dispose(); }
    }

    private void OnRequest(object? state, bool timedOut) => RequestArrived();
  }

  /// <summary>
  /// Try to take <paramref name="root"/> for background work without waiting.
  /// </summary>
  ///
  /// <remarks>
  /// Returns null when the gate is already held or <paramref name="ownedStop"/> is already
  /// cancelled. The returned owner cancels <paramref name="ownedStop"/> when a foreground
  /// caller asks for the directory, and releases the gate when disposed.
  /// </remarks>
  public static IDisposable? TryBackground(string root,
                                           CancellationTokenSource ownedStop)
  {
    ArgumentNullException.ThrowIfNull(ownedStop);
    // Checked before creating kernel objects to avoid needless work for an already stopped caller.
    if (ownedStop.IsCancellationRequested) return null;

    var coordinator = new GateChannel(root);
    bool acquired = false;
    bool handedOff = false;
    try
    {
      // Zero timeout: background work never waits for the gate.
      acquired = coordinator.Gate.WaitOne(0);
      if (!acquired) return null;
      // Clears a request signalled while nobody held the gate, which would otherwise cancel the
      // new hold immediately.
      coordinator.Request.Reset();

      // Rechecked after acquiring because cancellation may arrive during the take; the finally
      // releases the gate.
      if (ownedStop.IsCancellationRequested) return null;
      var lease = new BackgroundHold(coordinator, ownedStop);
      handedOff = true;
      return lease;
    }
    finally
    {
      if (!handedOff)
      {
        try { if (acquired) coordinator.Gate.Release(); }
        finally { coordinator.Dispose(); }
      }
    }
  }

  /// <summary>Foreground acquisition that asks a background holder to let go.</summary>
  ///
  /// <exception cref="TimeoutException">
  /// The gate could not be taken within 15 seconds.
  /// </exception>
  public static async Task<IDisposable> AcquireAsync(
    string root, CancellationToken ct = default)
  {
    ct.ThrowIfCancellationRequested();
    // Canonicalization opens the directory metadata-only and keeps no handle afterwards.
    GateChannel? coordinator = await Task.Run(() => new GateChannel(root), ct)
                                         .ConfigureAwait(false);
    bool acquired = false;
    try
    {
      var watch = Stopwatch.GetTimestamp();
      while (true)
      {
        ct.ThrowIfCancellationRequested();
        // Signalled on every poll because the auto-reset event may already have been consumed by
        // an earlier holder.
        coordinator.Request.Set();
        if (coordinator.Gate.WaitOne(0))
        {
          acquired = true;
          // If cancelled right after acquiring, the finally releases the gate since coordinator is
          // still set.
          ct.ThrowIfCancellationRequested();
          var held = new HeldGate(coordinator);
          // Ownership passes to HeldGate; null stops the finally from releasing the gate.
          coordinator = null;
          return held;
        }
        var remaining = ForegroundWait - Stopwatch.GetElapsedTime(watch);
        if (remaining <= TimeSpan.Zero)
          throw new TimeoutException(StringTable.TextEntry641());
        // Polls every 50 ms, shortened to the remainder so the total wait does not exceed 15
        // seconds.
        await Task.Delay(remaining < TimeSpan.FromMilliseconds(50)
                           ? remaining
                           : TimeSpan.FromMilliseconds(50), ct)
                  .ConfigureAwait(false);
      }
    }
    finally
    {
      if (coordinator is not null)
      {
        try { if (acquired) coordinator.Gate.Release(); }
        finally { coordinator.Dispose(); }
      }
    }
  }

  [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
    string lpFileName, uint dwDesiredAccess,
    uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition,
    uint dwFlagsAndAttributes, IntPtr hTemplateFile);

  [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
  private static extern bool GetFileInformationByHandle(
    Microsoft.Win32.SafeHandles.SafeFileHandle hFile, out FileInfoBuffer information);

  [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern uint GetFinalPathNameByHandleW(
    Microsoft.Win32.SafeHandles.SafeFileHandle hFile, StringBuilder lpszFilePath,
    uint cchFilePath, uint dwFlags);

  /// <remarks>
  /// Opens the directory without data access, requires it to be a directory, and combines its
  /// upper-cased final path with its volume serial and file index.
  /// </remarks>
  private static string ExactIdentity(string path)
  {
    // Zero access with all share modes opens metadata only and blocks no other user of the
    // directory.
    using var handle = CreateFileW(System.IO.Path.GetFullPath(path),
                                   dwDesiredAccess: 0,
                                   dwShareMode: 0x00000001 |
                                                0x00000002 |
                                                0x00000004,
                                   lpSecurityAttributes: IntPtr.Zero,
                                   dwCreationDisposition: 3,
                                   dwFlagsAndAttributes: 0x02000000u,
                                   hTemplateFile: IntPtr.Zero);
    if (handle.IsInvalid)
      throw new Win32Exception(Marshal.GetLastWin32Error(), StringTable.TextEntry138());

    if (!GetFileInformationByHandle(handle, out var information))
      throw new Win32Exception(Marshal.GetLastWin32Error());
    if ((information.Attributes & 0x00000010) == 0)
      throw new IOException(StringTable.TextEntry139());

    var buffer = new StringBuilder(32768);
    // Tries flag 1 first and falls back to flag 0 when that form cannot be produced.
    uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 1);
    if (length == 0)
      length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
    if (length == 0)
      throw new Win32Exception(Marshal.GetLastWin32Error(), StringTable.TextEntry140());
    // A result not below the capacity means the path did not fit, so the buffer holds no complete
    // path.
    if (length >= buffer.Capacity)
      throw new IOException(StringTable.TextEntry141());

    // Upper-casing makes paths differing only in case map to the same gate name.
    string normal = Path.TrimEndingDirectorySeparator(buffer.ToString()).ToUpperInvariant();
    return normal + StringTable.TextEntry142()
           + information.Volume.ToString(StringTable.TextEntry143())
           + StringTable.TextEntry144()
           + information.IndexHigh.ToString(StringTable.TextEntry143())
           + information.IndexLow.ToString(StringTable.TextEntry143());
  }

  private struct FileInfoBuffer
  {
    internal uint Attributes;
    internal System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
    internal uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
  }
}
