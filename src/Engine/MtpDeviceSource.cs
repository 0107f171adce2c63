/*
 * Finds phones and other portable devices that the Windows shell lists in its drives view without
 * a drive letter, and gives each one an identity and a photo provider. Discovery runs
 * Shell.Application on a short-lived STA thread. Each folder item that has no drive-letter path
 * and no storage-like name becomes a DeviceIdentity, keyed by a serial-like property or, failing
 * that, by its name and top-level size. The nested provider later reopens the device by its shell
 * path, walks likely picture folders to a bounded depth, and copies each image into a private temp
 * directory. It records which phone item each copy came from so that RemoveSource can delete the
 * original when the callback allows; Dispose removes the temp directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace AutoIngest.Engine
{
    /// <summary>
    /// Enumerates MTP portable devices (phones without a drive letter) that appear
    /// under Shell.Application.NameSpace(17).
    /// </summary>
    public class MtpDeviceSource : IDeviceSource
    {
        /// <summary>
        /// Shell special-folder number passed to NameSpace to open the drives view, whose children
        /// include both lettered drives and portable devices.
        /// </summary>
        private const int SSF_DRIVES = 17;
        /// <summary>
        /// Recursion limit for EnumerateImageFiles. The top-level storage folder is depth 0, so
        /// folders at depths 0 to 3 are listed and anything deeper is ignored.
        /// </summary>
        private const int MAX_MTP_DEPTH = 3;
        private const int STAGE_POLL_ATTEMPTS = 60;
        private const int STAGE_POLL_DELAY_MS = 100;
        private const int COPYHERE_NO_UI_FLAG = 16;

        public string SourceName => "Phone (MTP)";

        /// <summary>
        /// shouldDeleteFromPhone is consulted per file: return true to also delete
        /// the file from the phone after it has been copied to local storage.
        /// When null, or delete off, the phone is strictly read-only.
        /// </summary>
        public MtpDeviceSource(Func<bool> shouldDeleteFromPhone = null)
        {
            // A null callback is replaced by one that always answers false, so RemoveSource can
            // call it without a null check and never deletes from the phone.
            _shouldDeleteFromPhone = shouldDeleteFromPhone ?? (() => false);
        }
        private readonly Func<bool> _shouldDeleteFromPhone;

        /// <summary>
        /// Returns whatever list the worker has assigned by the time Join returns. If enumeration
        /// throws, or is still running after 8 seconds, the caller gets the empty list created
        /// here.
        /// </summary>
        public IEnumerable<DeviceIdentity> GetConnectedDevices()
        {
            // Shell.Application runs on a dedicated STA worker thread with a timeout,
            // so a slow or unresponsive device cannot block the caller indefinitely.
            List<DeviceIdentity> results = new List<DeviceIdentity>();
            try
            {
                Exception error = null;
                // Background thread, so a worker still stuck after the timeout does not keep the
                // process alive.
                var thread = new Thread(() =>
                {
                    try { results = EnumerateOnSta(); }
                    catch (Exception ex) { error = ex; }
                })
                { IsBackground = true };
                // Shell automation objects are created and used on this thread, so it must be STA,
                // and SetApartmentState has to be called before Start.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join(TimeSpan.FromSeconds(8));
            }
            catch (Exception) { /* Swallow. */ }
            return results;
        }

        /// <summary>
        /// Runs only on the STA worker. It gives an empty list when the ProgID is not registered or
        /// the drives view cannot be opened, and it releases the shell object on every path out.
        /// </summary>
        private List<DeviceIdentity> EnumerateOnSta()
        {
            var results = new List<DeviceIdentity>();
            Type shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null) return results;

            dynamic shell = Activator.CreateInstance(shellType);
            try
            {
                dynamic devicesFolder = shell.NameSpace(SSF_DRIVES);
                if (devicesFolder == null) return results;

                foreach (dynamic item in devicesFolder.Items())
                {
                    // Items that fail any identification check come back as null and are left out.
                    DeviceIdentity identity = TryIdentifyPortableDevice(item);
                    if (identity != null)
                        results.Add(identity);
                }
            }
            finally
            {
                try { if (shell != null) Marshal.ReleaseComObject(shell); } catch { }
            }
            return results;
        }

        // --- Device identification -------------------------------------------

        private DeviceIdentity TryIdentifyPortableDevice(dynamic item)
        {
            // Rejects items with no path or name, paths in drive-letter form such as "E:\" (second
            // character ':'), non-folders, and names that look like a storage subfolder rather
            // than a device.
            try
            {
                string path = SafeString(() => (string)item.Path);
                string name = SafeString(() => (string)item.Name);
                if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(name)) return null;
                if (path.Length >= 2 && path[1] == ':') return null;
                if (!SafeBool(() => (bool)item.IsFolder)) return null;
                if (IsLikelyStorageSubfolder(name)) return null;

                dynamic folder;
                try { folder = item.GetFolder; }
                catch { return null; }
                if (folder == null) return null;

                // An empty serial selects the weak form. A device "MyPhone" with serial "ABC" gets
                // "MTP:ABC:MYPHONE"; with no serial and top-level items totalling 1024 bytes it
                // gets "WEAK:MTP:MYPHONE:1024" and Kind "Phone-weak", an id that changes whenever
                // those sizes change.
                string properSerial = ReadDeviceSerial(folder, name);
                string id = string.IsNullOrEmpty(properSerial)
                    ? $"WEAK:MTP:{name.ToUpperInvariant()}:{TryGetTopLevelSize(folder)}"
                    : $"MTP:{properSerial}:{name.ToUpperInvariant()}";
                string kind = string.IsNullOrEmpty(properSerial) ? "Phone-weak" : "Phone";

                // The provider receives the shell path string, not the folder object, for the
                // reason given in its constructor.
                return new DeviceIdentity
                {
                    Id = id,
                    DisplayName = name,
                    Kind = kind,
                    Photos = new MtpPhotoProvider(path, name, _shouldDeleteFromPhone)
                };
            }
            catch (Exception)
            {
                // Any failure while identifying an item only drops that item; the rest of the
                // enumeration goes on.
                return null;
            }
        }

        /// <summary>
        /// Tries the property keys in order and returns the first value that is non-blank and
        /// differs, ignoring case, from the device name. Otherwise it uses the folder's own shell
        /// path if that is longer than two characters and not in drive-letter form. An empty result
        /// makes the caller build a weak id.
        /// </summary>
        private static string ReadDeviceSerial(dynamic deviceFolder, string deviceName)
        {
            string[] propertyKeys = new[]
            {
                "System.Devices.Aep.DeviceAddress",
                "System.Devices.DeviceInstanceId",
                "System.ItemNameDisplay"
            };
            foreach (var key in propertyKeys)
            {
                try
                {
                    dynamic value = deviceFolder.ExtendedProperty(key);
                    if (value == null) continue;
                    string s = value.ToString();
                    if (string.IsNullOrWhiteSpace(s)) continue;
                    // A property that only echoes the display name cannot tell two devices with
                    // the same name apart, so it is skipped.
                    if (string.Equals(s, deviceName, StringComparison.OrdinalIgnoreCase)) continue;
                    return s;
                }
                catch { }
            }

            // Fall back to the folder's own shell path when no property yields an identifier.
            try
            {
                string self = SafeString(() => (string)deviceFolder.Self.Path);
                if (!string.IsNullOrEmpty(self) && self.Length > 2 && self[1] != ':')
                    return self;
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Compares upper-cased names, so "Internal shared storage" and "SD card" both match by
        /// substring, while "Phone" and "Card" match only as the whole name.
        /// </summary>
        private static bool IsLikelyStorageSubfolder(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string up = name.ToUpperInvariant();
            return up.Contains("STORAGE") || up == "PHONE" || up == "CARD" || up.Contains("SD CARD");
        }

        /// <summary>
        /// The total of the top-level items' sizes. Any child whose size cannot be read counts as 0,
        /// and any failure gives 0.
        /// </summary>
        private static long TryGetTopLevelSize(dynamic deviceFolder)
        {
            try
            {
                dynamic items = deviceFolder.Items();
                long total = 0;
                foreach (dynamic child in items)
                {
                    // Only direct children are summed; an unreadable Size contributes 0 through
                    // SafeLong.
                    try { total += SafeLong(() => (long)child.Size); }
                    catch { }
                }
                return total;
            }
            catch { return 0; }
        }

        /// <summary>
        /// These helpers turn any exception from a late-bound shell access into null, false or 0,
        /// which callers treat as missing, not a folder, or empty.
        /// </summary>
        private static string SafeString(Func<string> f) { try { return f(); } catch { return null; } }
        private static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }
        private static long SafeLong(Func<long> f) { try { return f(); } catch { return 0; } }

        // --- Photo enumeration (Shell.Application) ---------------------------

        private sealed class MtpPhotoProvider : IPhotoProvider, IDisposable
        {
            private readonly string _devicePath;
            private readonly string _deviceName;
            /// <summary>
            /// A fresh GUID directory per provider, so two providers never share staged files. It
            /// is created on first staging and removed by Dispose.
            /// </summary>
            private readonly string _tempDir;

            private readonly Func<bool> _shouldDeleteFromPhone;
            /// <summary>
            /// Prefix counter for staged names. It is never reset, so numbers keep rising across
            /// EnumeratePhotos calls on the same provider.
            /// </summary>
            private int _stagedCounter;
            /// <summary>
            /// Maps each staged local path to the phone item it was copied from, with
            /// case-insensitive keys. It is filled on the STA worker and read by RemoveSource after
            /// Join.
            /// </summary>
            private readonly Dictionary<string, string> _stagedToSource = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public MtpPhotoProvider(string devicePath, string deviceName, Func<bool> shouldDeleteFromPhone)
            {
                // The shell path, not the folder object: a shell object works only in the apartment
                // that made it, and the enumeration thread that found the device has ended by the
                // time the photos are staged.
                _devicePath = devicePath;
                _deviceName = deviceName;
                _shouldDeleteFromPhone = shouldDeleteFromPhone;
                _tempDir = Path.Combine(Path.GetTempPath(), "AutoIngest_Mtp", Guid.NewGuid().ToString("N"));
            }

            /// <summary>
            /// If the worker throws, the initial empty list is returned, though files staged before
            /// the failure stay in the temp directory and in the source map.
            /// </summary>
            public List<string> EnumeratePhotos()
            {
                List<string> staged = new List<string>();
                Exception error = null;
                var thread = new Thread(() =>
                {
                    try { staged = EnumerateAndStageOnSta(); }
                    catch (Exception ex) { error = ex; }
                })
                { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Waits for the worker however long staging takes: each file's wait is bounded in
                // StageFile, and the importer must not read the list or the map while it still grows.
                thread.Join();
                return staged;
            }

            /// <summary>
            /// Reopens the device from its stored shell path inside this thread's apartment.
            /// Top-level folders are searched when their name exactly matches a preferred storage
            /// name (case-insensitive) or when they directly contain an image file.
            /// </summary>
            private List<string> EnumerateAndStageOnSta()
            {
                var staged = new List<string>();
                Type shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null) return staged;
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic root = shell.Namespace(_devicePath);
                if (root == null) return staged;

                // CreateDirectory does nothing if the directory already exists, so repeated
                // enumerations reuse it.
                Directory.CreateDirectory(_tempDir);

                string[] preferredStorage = new[] { "DCIM", "Pictures", "Internal Storage", "Card" };
                foreach (var sub in EnumerateItems(root))
                {
                    string name = SafeStringDyn(() => (string)sub.Name);
                    if (string.IsNullOrEmpty(name)) continue;

                    bool isPreferred = preferredStorage.Any(
                        c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));

                    // FolderContainsImages checks only immediate children, so a non-preferred
                    // folder with images only in subfolders is skipped entirely.
                    if (!isPreferred && !FolderContainsImages(sub))
                        continue;

                    // The iterator is lazy, so each image is copied before the next phone item is
                    // read.
                    foreach (dynamic shellPath in EnumerateImageFiles(sub, depth: 0))
                    {
                        string stagedPath = StageFile(shellPath);
                        // An empty string is StageFile's failure signal; such files are neither
                        // returned nor mapped.
                        if (stagedPath.Length > 0)
                        {
                            _stagedToSource[stagedPath] = (string)shellPath;
                            staged.Add(stagedPath);
                        }
                    }
                }
                return staged;
            }

            /// <summary>
            /// Stops at the first non-folder item whose extension DeviceImporter.IsImageFile
            /// accepts; any enumeration failure counts as no images.
            /// </summary>
            private bool FolderContainsImages(dynamic folder)
            {
                try
                {
                    foreach (dynamic item in folder.Items())
                    {
                        if (!SafeBoolDyn(() => (bool)item.IsFolder))
                        {
                            string name = SafeStringDyn(() => item.Name);
                            if (!string.IsNullOrEmpty(name) && DeviceImporter.IsImageFile(Path.GetExtension(name)))
                                return true;
                        }
                    }
                }
                catch { }
                return false;
            }

            /// <summary>
            /// Recursive lazy walk that skips unnamed items and folders named THM or MISC
            /// (case-insensitive). It yields the shell Path of each accepted image, or its bare
            /// name if Path cannot be read. A folder whose Items() call throws yields nothing.
            /// </summary>
            private IEnumerable<string> EnumerateImageFiles(dynamic folder, int depth)
            {
                if (depth > MAX_MTP_DEPTH) yield break;

                System.Collections.IEnumerable items;
                try { items = folder.Items(); }
                catch { yield break; }

                foreach (dynamic item in items)
                {
                    bool isFolder = SafeBoolDyn(() => (bool)item.IsFolder);
                    string name = SafeStringDyn(() => item.Name);

                    if (string.IsNullOrEmpty(name)) continue;

                    if (isFolder)
                    {
                        string up = name.ToUpperInvariant();
                        if (up == "THM" || up == "MISC") continue;

                        dynamic subFolder;
                        try { subFolder = item.GetFolder; }
                        catch { continue; }

                        if (subFolder != null)
                        {
                            foreach (var path in EnumerateImageFiles(subFolder, depth + 1))
                                yield return path;
                        }
                    }
                    else if (DeviceImporter.IsImageFile(Path.GetExtension(name)))
                    {
                        yield return SafeStringDyn(() => item.Path) ?? name;
                    }
                }
            }

            /// <summary>
            /// The counter advances even when staging fails, so prefixes can have gaps. The third
            /// call, for example, uses counter 2 and names the copy "0002_IMG_1.jpg"; D4 pads to at
            /// least four digits, and 10000 prints as five.
            /// </summary>
            private string StageFile(string shellPath)
            {
                try
                {
                    string originalName = Path.GetFileName(shellPath);
                    // Prepend a zero-padded counter so files with the same name from
                    // different folders get distinct staged paths.
                    string stagedName = $"{_stagedCounter:D4}_{originalName}";
                    _stagedCounter++;
                    string tempPath = Path.Combine(_tempDir, stagedName);

                    Type shellType = Type.GetTypeFromProgID("Shell.Application");
                    if (shellType == null) return "";

                    dynamic shell = Activator.CreateInstance(shellType);
                    try
                    {
                        // Only checked for null as a guard. CopyHere is handed the full shell path
                        // string directly.
                        dynamic sourceFolder = shell.Namespace(Path.GetDirectoryName(shellPath));
                        if (sourceFolder == null) return "";

                        dynamic destFolder = shell.Namespace(_tempDir);
                        if (destFolder == null) return "";

                        // The copy lands in the temp directory under its original name and is
                        // renamed to the prefixed name below. Renaming each copy right away frees
                        // that name for the next file with the same name from another folder.
                        destFolder.CopyHere(shellPath, COPYHERE_NO_UI_FLAG);

                        string expectedOutput = Path.Combine(_tempDir, originalName);
                        // CopyHere returns before the copy is finished, so the file is polled for
                        // up to 60 × 100 ms = 6 seconds until it is written (see IsWritten). If it
                        // is not by then, the item is reported as not staged and is never added to
                        // the source map.
                        for (int i = 0; i < STAGE_POLL_ATTEMPTS && !IsWritten(expectedOutput); i++)
                            Thread.Sleep(STAGE_POLL_DELAY_MS);

                        if (!IsWritten(expectedOutput)) return "";

                        // The prefixed name always differs from the original, so every successful
                        // copy is moved.
                        if (expectedOutput != tempPath)
                            File.Move(expectedOutput, tempPath);

                        return File.Exists(tempPath) ? tempPath : "";
                    }
                    finally
                    {
                        try { Marshal.ReleaseComObject(shell); } catch { }
                    }
                }
                catch (Exception)
                {
                    // Any exception, including a failed move, reports the file as not staged.
                    return "";
                }
            }

            /// <summary>
            /// Takes a snapshot of a folder's items. If enumeration throws partway, the items
            /// gathered so far are returned.
            /// </summary>
            private static List<dynamic> EnumerateItems(dynamic folder)
            {
                var result = new List<dynamic>();
                try
                {
                    foreach (dynamic item in folder.Items())
                        result.Add(item);
                }
                catch { }
                return result;
            }

            /// <summary>
            /// Removes the staged copy. Also deletes the source from the phone
            /// when the user has enabled delete-from-phone.
            /// </summary>
            public bool RemoveSource(string path)
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }

                // The callback is asked on each call, so switching the setting takes effect from
                // the next file.
                if (!_shouldDeleteFromPhone()) return false;

                string shellPath;
                if (!_stagedToSource.TryGetValue(path, out shellPath) || string.IsNullOrEmpty(shellPath))
                    return false;

                return DeletePhoneObject(shellPath);
            }

            /// <summary>
            /// Deletes a single item on a portable device via Shell.Application's
            /// delete verb and reports whether the item is gone afterwards.
            /// </summary>
            private bool DeletePhoneObject(string shellPath)
            {
                Exception error = null;
                bool deleted = false;
                var thread = new Thread(() =>
                {
                    Type shellType = Type.GetTypeFromProgID("Shell.Application");
                    if (shellType == null) return;
                    dynamic shell = Activator.CreateInstance(shellType);
                    try
                    {
                        string parent = Path.GetDirectoryName(shellPath);
                        string leaf = Path.GetFileName(shellPath);
                        // Path.GetDirectoryName and GetFileName split the shell path at its last
                        // separator into the folder to open and the item to find in it.
                        if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(leaf)) return;

                        dynamic folder = shell.Namespace(parent);
                        if (folder == null) return;
                        dynamic item = folder.ParseName(leaf);
                        if (item == null) return;

                        // Try the delete verb under its usual names.
                        foreach (var verb in new[] { "delete", "&Delete", "Delete" })
                        {
                            // The first verb name that does not throw ends the loop; names that
                            // throw fall through to the next.
                            try { item.InvokeVerb(verb); break; }
                            catch { }
                        }

                        // The deletion succeeded when the item can no longer be found.
                        try
                        {
                            deleted = folder.ParseName(leaf) == null;
                        }
                        catch
                        {
                            deleted = false;
                        }
                    }
                    catch (Exception ex) { error = ex; }
                    finally { try { Marshal.ReleaseComObject(shell); } catch { } }
                })
                { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join(TimeSpan.FromSeconds(15));
                return deleted;
            }

            /// <summary>
            /// Deletes the whole temp directory recursively, including staged copies that were
            /// never removed; lock and permission errors leave it in place.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (Directory.Exists(_tempDir))
                        Directory.Delete(_tempDir, true);
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }

            /// <summary>
            /// The copy engine creates the file before it has written it. The copy is whole once
            /// nothing else holds the file open, so it can be opened without sharing.
            /// </summary>
            private static bool IsWritten(string path)
            {
                // FileNotFoundException derives from IOException, so a file that does not exist
                // yet also counts as not written.
                try { using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) return true; }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            }

            /// <summary>
            /// Same defaults as the outer helpers, used for late-bound calls inside the provider.
            /// </summary>
            private static string SafeStringDyn(Func<string> f) { try { return f(); } catch { return null; } }
            private static bool SafeBoolDyn(Func<bool> f) { try { return f(); } catch { return false; } }
        }
    }
}
