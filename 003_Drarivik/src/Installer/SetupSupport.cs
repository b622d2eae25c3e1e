/*
 * Holds two helpers. DirectoryChainLock works only on Windows: it opens a handle to every
 * directory from the volume root down to a given root, rejects any level that is a reparse point,
 * and keeps the handles until disposal. SetupPreferences stores the chosen install root as a small
 * versioned JSON file under local application data. It reads the file back through Validate. Both
 * of its methods report the failures they expect as null or false instead of throwing.
 */
using App.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO;

namespace Installer
{
    internal sealed class DirectoryChainLock : IDisposable
    {
        /// <summary>
        /// CreateFileW is called directly so the result arrives as a SafeFileHandle, and an invalid
        /// handle signals failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string path, uint access, uint sharing,
    IntPtr security, uint disposition, uint flags, IntPtr template);
        /// <summary>
        /// Handles opened so far, ordered from the drive root down. Each stays open until Dispose.
        /// </summary>
        private readonly List<SafeFileHandle> handles = new();
        public DirectoryChainLock(string root)
        {
            try
            {
                // On other systems no handles are taken and the object does nothing.
                if (!OperatingSystem.IsWindows()) return;
                // The stack reverses the Parent walk so opening starts at the drive root. For
                // example, C:\A\B opens C:\, then C:\A, then C:\A\B.
                var paths = new Stack<string>();
                for (DirectoryInfo? current = new(root); current is not null; current = current.Parent)
                    paths.Push(current.FullName);
                foreach (var path in paths)
                {
                    var handle = CreateFile(path, 0, 3, IntPtr.Zero, 3, 35651584, IntPtr.Zero);
                    if (handle.IsInvalid)
                    {
                        handle.Dispose();
                        throw new IOException(StringTable.LoadString69());
                    }
                    // The handle is stored before the reparse-point check, so a failed check still
                    // releases it through Dispose in the catch.
                    handles.Add(handle);
                    Drarivik.Update.Guard.Require((File.GetAttributes(path) &
                                          FileAttributes.ReparsePoint) == 0, StringTable.LoadString70());
                }
            }
            catch
            {
                // A failing constructor leaves the caller no object to dispose, so the handles
                // taken so far are released here before rethrowing.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // Handles are released deepest first, and Clear makes a repeated Dispose harmless.
            foreach (var handle in handles.Reverse<SafeFileHandle>()) handle.Dispose();
            handles.Clear();
        }
    }
}

namespace Drarivik.Setup
{
    public static class SetupPreferences
    {
        private static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.LoadString71());

        public static string? TryRead(string? preferenceRoot = null)
        {
            // Only the listed exception types become null, meaning no usable preference. Any other
            // exception propagates.
            try
            {
                using var stream = new FileStream(Update.Guard.Inside(preferenceRoot ?? DefaultRoot,
                                                  StringTable.LoadString72()), FileMode.Open, FileAccess.Read,
                                                  FileShare.Read);
                // Files larger than 4096 bytes are refused before parsing.
                Update.Guard.Require(stream.Length <= 4096, StringTable.LoadString73());
                using var document = System.Text.Json.JsonDocument.Parse(stream);
                var root = document.RootElement;
                // The format marker must be exactly 1, the same value Remember writes.
                Update.Guard.Require(root.GetProperty(StringTable.LoadString74()).GetInt32() == 1,
                                     StringTable.LoadString75());
                // The stored root goes through Validate again on every read before it is returned.
                return SetupPaths.Validate(root.GetProperty(StringTable.LoadString76()).GetString()!);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or
                       InvalidDataException or System.Text.Json.JsonException or ArgumentException or
                       InvalidOperationException or KeyNotFoundException or FormatException) { return null; }
        }

        public static bool Remember(string root, string? preferenceRoot = null)
        {
            try
            {
                // The root is validated before anything is written, so only a path that passed
                // Validate reaches the file.
                root = SetupPaths.Validate(root);
                var preferencePath = preferenceRoot ?? DefaultRoot;
                var final = Update.Guard.Inside(preferencePath, StringTable.LoadString72());
                Directory.CreateDirectory(preferencePath);
                // This FileShare.None stream on a separate file serializes writers. A concurrent
                // Remember fails to open it, gets an IOException, and returns false.
                using var preferenceLock = new FileStream(
                    Update.Guard.Inside(preferencePath, StringTable.LoadString77()),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                Update.Guard.FlushJson(final,
                    new Dictionary<string, object?> { [StringTable.LoadString74()] = 1, [StringTable.LoadString76()] = root });
                return true;
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or
                       InvalidDataException or ArgumentException) { return false; }
        }
    }
}
