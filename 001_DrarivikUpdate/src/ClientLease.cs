/*
 * Takes an exclusive lock on a lock file below the root. When installing, it first requires that
 * no game process is running, then holds each existing client file open for reading with no
 * sharing, so other processes cannot open them while the lease lives. Any failure releases the
 * handles already taken before the exception propagates.
 */
using System;
using System.IO;
using App.Text;

namespace Drarivik.Update;

/// <summary>
/// Holds the installation lock file and, while installing, exclusive read handles on the client files.
/// </summary>
public sealed class ClientLease : IDisposable
{
  private readonly System.Collections.Generic.List<FileStream> handles = new();

  public ClientLease(string root, bool installing, bool replacingProgram = false)
  {
    try
    {
      string path = Guard.Inside(root, StringTable.TextEntry145());
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      // FileShare.None makes a second lease on the same root fail to open the lock file until this
      // lease is disposed.
      handles.Add(new FileStream(path, FileMode.OpenOrCreate,
                                 FileAccess.ReadWrite, FileShare.None));

      if (installing)
      {
        Guard.Require(!GameRunning(), StringTable.TextEntry146());
        foreach (string guarded in new[] { StringTable.TextEntry9(), StringTable.TextEntry53() })
        {
          string clientFile = Guard.Inside(root, guarded);
          // With replacingProgram set, the client files are left unheld so the installer can
          // overwrite them.
          if (File.Exists(clientFile) && !replacingProgram)
            handles.Add(new FileStream(clientFile, FileMode.Open,
                                       FileAccess.Read, FileShare.None));
        }
      }
    }
    catch
    {
      // The caller never receives a half-built lease, so handles opened before the failure must be
      // closed here.
      Dispose();
      throw;
    }
  }

  public static bool GameRunning()
  {
    foreach (string name in new[] { StringTable.TextEntry147(), StringTable.TextEntry148() })
    {
      System.Diagnostics.Process[] candidates =
        System.Diagnostics.Process.GetProcessesByName(name);
      // The finally disposes every Process object, including on the early return.
      try { if (candidates.Length > 0) return true; }
      finally
      {
        foreach (System.Diagnostics.Process candidate in candidates)
          candidate.Dispose();
      }
    }
    return false;
  }

  public void Dispose()
  {
    foreach (FileStream handle in handles) handle.Dispose();
    handles.Clear();
  }
}
