/*
 * Writes and removes the registry entries that tie a fixed set of file extensions to a ProgId that
 * launches the given executable, and adds either a COM context-menu handler or plain shell verbs.
 * Install first clears older keys and writes the capability and ProgId keys. It then optionally
 * writes extension associations and a context-menu handler, using the COM route when the shell DLL
 * sits beside the executable and classic verbs otherwise. Uninstall deletes the same keys and
 * values in both hives, and IsRegistered reads them back. Helper methods swallow most failures,
 * but exceptions from Install's own direct writes reach the caller.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ArchiveTools
{
    // Installs per-user ProgId + extension associations and optional COM shell extension.
    public static class ShellIntegration
    {
        /// <summary>
        /// Used as a key name under the classes path built from entry 293, and as the value that
        /// each extension key points to. Uninstall compares each extension's default value against
        /// it before clearing that value.
        /// </summary>
        private const string ProgId = "WinVault.Archive";
        /// <summary>
        /// One CLSID is shared by the InprocServer registration, the approval value name, the
        /// handler key values and the cache-prefix match. All of these must agree.
        /// </summary>
        private const string ShellClsid = "{E4B9A2F1-7C3D-48E5-9A12-8F6D5C4B3A21}";
        private const string ShellClassName = "WinVaultShell.WinVaultContextMenu";
        /// <summary>
        /// Only the HKLM approval is written under this path; the HKCU approval uses entry 312
        /// instead.
        /// </summary>
        private const string ApprovedKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";
        /// <summary>
        /// ClearShellExtensionCache removes values under this key whose names begin with
        /// ShellClsid.
        /// </summary>
        private const string CachedShellExtKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Cached";
        /// <summary>
        /// Sent with SHCNF_IDLIST and two zero item pointers, so the notice names no particular
        /// item.
        /// </summary>
        private const uint SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000;

        /// <summary>
        /// Called only through NotifyAssociationsChanged, which wraps the call in a catch.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Returns false at once when neither the HKCU key (entry 288) nor the HKLM key (entry 289)
        /// exists. Otherwise it returns true if either hive's CLSID registration names a file that
        /// exists, checking HKLM first. Failing that, it returns true only if the ProgId key
        /// exists. Any exception yields false.
        /// </summary>
        public static bool IsRegistered()
        {
            try
            {
                using (RegistryKey registeredHkcu = Registry.CurrentUser.OpenSubKey(StringTable.GetString(288)))
                using (RegistryKey registeredHklm = Registry.LocalMachine.OpenSubKey(StringTable.GetString(289)))
                {
                    if (registeredHkcu == null && registeredHklm == null)
                        return false;
                }

                // The file-existence test means a registration that points at a deleted DLL does
                // not count as registered.
                string hklmPath = ReadDefaultValue(Registry.LocalMachine, StringTable.GetString(290) + ShellClsid + StringTable.GetString(291));
                string hkcuPath = ReadDefaultValue(Registry.CurrentUser, StringTable.GetString(292) + ShellClsid + StringTable.GetString(291));
                if (!string.IsNullOrEmpty(hklmPath) && System.IO.File.Exists(hklmPath))
                    return true;
                if (!string.IsNullOrEmpty(hkcuPath) && System.IO.File.Exists(hkcuPath))
                    return true;

                // Install always creates this ProgId key, so after a classic-verb install without
                // the DLL this is the check that can make the result true. That holds only if the
                // check at the top passed.
                using (RegistryKey legacyAssoc = Registry.CurrentUser.OpenSubKey(StringTable.GetString(293) + ProgId))
                    return legacyAssoc != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the key read-only and reads the value named by entry 27. It returns null when the
        /// key is missing, when the value is not a string (through the `as` cast), or when any
        /// exception occurs.
        /// </summary>
        private static string ReadDefaultValue(RegistryKey hive, string subKey)
        {
            try
            {
                using (RegistryKey key = hive.OpenSubKey(subKey))
                    return key != null ? key.GetValue(StringTable.GetString(27)) as string : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ten entries drive the capability list, the per-extension associations, the ownership
        /// list, the legacy cleanup and Uninstall's per-extension cleanup. Adding one here changes
        /// all of these together.
        /// </summary>
        private static readonly string[] Extensions =
        {
            StringTable.GetString(14), StringTable.GetString(280), StringTable.GetString(281),
            StringTable.GetString(249), StringTable.GetString(282), StringTable.GetString(283),
            StringTable.GetString(284), StringTable.GetString(285), StringTable.GetString(286),
            StringTable.GetString(287)
        };

        public static void Install(string exePath, bool registerAssociations, bool registerContextMenus)
        {
            // Wraps exePath between two copies of entry 126; every command string below begins
            // with this wrapped path.
            string quotedExe = StringTable.GetString(126) + exePath + StringTable.GetString(126);
            string iconRef = exePath + StringTable.GetString(294);
            // Falls back to entry 27 when exePath has no directory part (GetDirectoryName returns
            // null for a root path), so Combine never receives null.
            string exeDir = System.IO.Path.GetDirectoryName(exePath) ?? StringTable.GetString(27);
            string shellDllPath = System.IO.Path.Combine(exeDir, StringTable.GetString(265));
            // Checked once here; the result decides between the COM handler and classic verbs
            // further down.
            bool hasShellDll = System.IO.File.Exists(shellDllPath);

            // Runs before any write, whatever the flags, so older keys never sit alongside the new
            // ones.
            RemoveLegacyShellKeys();

            // The capability key is written whatever the flags are. Each extension is listed under
            // the key from entry 301 as a value name carrying the entry-27 value.
            using (RegistryKey capKey = Registry.CurrentUser.CreateSubKey(StringTable.GetString(295)))
            {
                capKey.SetValue(StringTable.GetString(296), StringTable.GetString(297));
                using (RegistryKey appKey = capKey.CreateSubKey(StringTable.GetString(298)))
                    appKey.SetValue(StringTable.GetString(27), iconRef);
                using (RegistryKey cmdKey = capKey.CreateSubKey(StringTable.GetString(299)))
                    cmdKey.SetValue(StringTable.GetString(27), quotedExe + StringTable.GetString(300));
                using (RegistryKey assocKey = capKey.CreateSubKey(StringTable.GetString(301)))
                {
                    foreach (string ext in Extensions)
                        assocKey.SetValue(ext, StringTable.GetString(27));
                }
            }
            // Clears the subtree named by entry 302 under the ProgId key before the key is
            // rewritten, so nothing left there by an earlier run survives next to the new values.
            DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(293) + ProgId + StringTable.GetString(302));

            using (RegistryKey progIdKey = Registry.CurrentUser.CreateSubKey(StringTable.GetString(293) + ProgId))
            {
                progIdKey.SetValue(StringTable.GetString(27), StringTable.GetString(303));

                using (RegistryKey icon = progIdKey.CreateSubKey(StringTable.GetString(298)))
                    icon.SetValue(StringTable.GetString(27), iconRef);

                using (RegistryKey cmd = progIdKey.CreateSubKey(StringTable.GetString(299)))
                    cmd.SetValue(StringTable.GetString(27), quotedExe + StringTable.GetString(300));
            }

            // Overwrites the default value of each extension key with the ProgId and adds the
            // ProgId to the list under entry 304. Uninstall later clears that default only if it
            // still equals the ProgId.
            if (registerAssociations)
            {
                foreach (string ext in Extensions)
                {
                    using (RegistryKey extKey = Registry.CurrentUser.CreateSubKey(StringTable.GetString(293) + ext))
                    {
                        extKey.SetValue(StringTable.GetString(27), ProgId);
                        using (RegistryKey openWith = extKey.CreateSubKey(StringTable.GetString(304)))
                            openWith.SetValue(ProgId, StringTable.GetString(27));
                    }
                }

                // The ownership key (entry 305) gets two values and a sub-list that maps each
                // extension to the ProgId. Its path is then stored under entry 181 in the key from
                // entry 310, and Uninstall deletes that value by the same name.
                using (RegistryKey progIdOwn = Registry.CurrentUser.CreateSubKey(StringTable.GetString(305)))
                {
                    progIdOwn.SetValue(StringTable.GetString(306), StringTable.GetString(181));
                    progIdOwn.SetValue(StringTable.GetString(307), StringTable.GetString(308));
                    using (RegistryKey assoc = progIdOwn.CreateSubKey(StringTable.GetString(309)))
                    {
                        foreach (string ext in Extensions)
                            assoc.SetValue(ext, ProgId);
                    }
                }

                using (RegistryKey legacyCap = Registry.CurrentUser.CreateSubKey(StringTable.GetString(310)))
                    legacyCap.SetValue(StringTable.GetString(181), StringTable.GetString(305));
            }

            if (registerContextMenus)
            {
                if (hasShellDll)
                {
                    RegisterShellExtension(shellDllPath);
                }
                else
                {
                    // Classic verb fallback when shell extension files are missing from install.
                    RegisterClassicVerbs(quotedExe, iconRef);
                }
            }

            // Runs even when both flags are false, because the capability and ProgId keys were
            // still rewritten.
            NotifyAssociationsChanged();
        }

        /// <summary>
        /// Deletes keys under the old class name in both hives and clears cached values for the
        /// CLSID. It then always writes the HKCU CLSID, approval and handler keys. HKLM writes are
        /// attempted afterwards, and only access-denied and security errors are swallowed, so other
        /// exceptions propagate to Install.
        /// </summary>
        private static void RegisterShellExtension(string dllPath)
        {
            // Makes the InprocServer path absolute even when exePath was relative.
            string full = System.IO.Path.GetFullPath(dllPath);
            DeleteKeyTree(Registry.LocalMachine, StringTable.GetString(311) + ShellClassName);
            DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(293) + ShellClassName);
            ClearShellExtensionCache();
            WriteClsid(Registry.CurrentUser, StringTable.GetString(292) + ShellClsid, full);
            ApproveShellExtension(Registry.CurrentUser, StringTable.GetString(312));
            // Uninstall deletes this entry-313 key as well.
            DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(313));

            WriteShellHandlers(Registry.CurrentUser, StringTable.GetString(314));

            // Set only when all three HKLM steps complete. An access failure partway through
            // leaves the HKLM writes made before it in place.
            bool wroteHklm = false;
            try
            {
                WriteClsid(Registry.LocalMachine, StringTable.GetString(290) + ShellClsid, full);
                ApproveShellExtension(Registry.LocalMachine, ApprovedKeyPath);
                WriteShellHandlers(Registry.LocalMachine, StringTable.GetString(315));
                wroteHklm = true;
            }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }

            if (wroteHklm)
                ApproveShellExtension(Registry.LocalMachine, ApprovedKeyPath);
        }

        /// <summary>
        /// Deletes the whole CLSID tree first so no earlier subkeys or values survive. It then
        /// writes the default value (entry 316) and an InprocServer subkey (entry 317) holding the
        /// DLL path and the named value 318 set to 319. CreateSubKey failures are not caught here.
        /// </summary>
        private static void WriteClsid(RegistryKey root, string clsidSubKey, string fullDll)
        {
            DeleteKeyTree(root, clsidSubKey);
            using (RegistryKey clsid = root.CreateSubKey(clsidSubKey))
            {
                clsid.SetValue(StringTable.GetString(27), StringTable.GetString(316));
                using (RegistryKey inproc = clsid.CreateSubKey(StringTable.GetString(317)))
                {
                    inproc.SetValue(StringTable.GetString(27), fullDll);
                    inproc.SetValue(StringTable.GetString(318), StringTable.GetString(319));
                }
            }
        }

        /// <summary>
        /// Creates two keys under classesBase (entries 320 and 321) whose default value is the
        /// CLSID. HKCU uses base 314 and HKLM uses base 315.
        /// </summary>
        private static void WriteShellHandlers(RegistryKey root, string classesBase)
        {
            using (RegistryKey dirShell = root.CreateSubKey(classesBase + StringTable.GetString(320)))
                dirShell.SetValue(StringTable.GetString(27), ShellClsid);

            using (RegistryKey dirBackgroundShell = root.CreateSubKey(classesBase + StringTable.GetString(321)))
                dirBackgroundShell.SetValue(StringTable.GetString(27), ShellClsid);
        }

        /// <summary>
        /// The approval value's name is the CLSID itself. Every exception is swallowed, so a failed
        /// approval never clears wroteHklm.
        /// </summary>
        private static void ApproveShellExtension(RegistryKey root, string approvedSubKey)
        {
            try
            {
                using (RegistryKey approved = root.CreateSubKey(approvedSubKey))
                    approved.SetValue(ShellClsid, StringTable.GetString(316));
            }
            catch { }
        }

        /// <summary>
        /// Returns quietly when the cache key is absent. Matching uses a case-insensitive prefix,
        /// so names that start with the CLSID and carry more text are removed too. Each delete has
        /// its own catch, so one failure does not stop the rest.
        /// </summary>
        private static void ClearShellExtensionCache()
        {
            try
            {
                using (RegistryKey cached = Registry.CurrentUser.OpenSubKey(CachedShellExtKeyPath, true))
                {
                    if (cached == null)
                        return;
                    foreach (string valueName in cached.GetValueNames())
                    {
                        if (valueName != null &&
                            valueName.StartsWith(ShellClsid, StringComparison.OrdinalIgnoreCase))
                        {
                            try { cached.DeleteValue(valueName, false); }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds three verb subkeys under the ProgId key (entries 322, 329 and 332). Each gets a
        /// display default, an icon under 324, the value 325 set to 326, and a command subkey (327)
        /// holding the wrapped executable plus its own argument suffix (328, 331 or 334). Because
        /// they sit under the ProgId key, Uninstall's ProgId deletion removes them.
        /// </summary>
        private static void RegisterClassicVerbs(string quotedExe, string iconRef)
        {
            using (RegistryKey progIdKey = Registry.CurrentUser.CreateSubKey(StringTable.GetString(293) + ProgId))
            {
                using (RegistryKey background = progIdKey.CreateSubKey(StringTable.GetString(322)))
                {
                    background.SetValue(StringTable.GetString(27), StringTable.GetString(323));
                    background.SetValue(StringTable.GetString(324), iconRef);
                    background.SetValue(StringTable.GetString(325), StringTable.GetString(326));
                    using (RegistryKey cmd = background.CreateSubKey(StringTable.GetString(327)))
                        cmd.SetValue(StringTable.GetString(27), quotedExe + StringTable.GetString(328));
                }

                using (RegistryKey file = progIdKey.CreateSubKey(StringTable.GetString(329)))
                {
                    file.SetValue(StringTable.GetString(27), StringTable.GetString(330));
                    file.SetValue(StringTable.GetString(324), iconRef);
                    file.SetValue(StringTable.GetString(325), StringTable.GetString(326));
                    using (RegistryKey cmd = file.CreateSubKey(StringTable.GetString(327)))
                        cmd.SetValue(StringTable.GetString(27), quotedExe + StringTable.GetString(331));
                }

                using (RegistryKey folder = progIdKey.CreateSubKey(StringTable.GetString(332)))
                {
                    folder.SetValue(StringTable.GetString(27), StringTable.GetString(333));
                    folder.SetValue(StringTable.GetString(324), iconRef);
                    folder.SetValue(StringTable.GetString(325), StringTable.GetString(326));
                    using (RegistryKey cmd = folder.CreateSubKey(StringTable.GetString(327)))
                        cmd.SetValue(StringTable.GetString(27), quotedExe + StringTable.GetString(334));
                }
            }
        }

        /// <summary>
        /// Removes two fixed keys plus one key per extension, each built as entry 337 + extension +
        /// entry 338. Both Install and Uninstall call it first, and keys that are missing are
        /// skipped silently.
        /// </summary>
        private static void RemoveLegacyShellKeys()
        {
            DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(335));
            DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(336));

            foreach (string ext in Extensions)
                DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(337) + ext + StringTable.GetString(338));
        }

        /// <summary>
        /// Each step is guarded on its own, so a failure such as lacking HKLM rights does not stop
        /// later steps. Afterwards the HKLM keys may remain while the HKCU keys are gone.
        /// </summary>
        public static void Uninstall()
        {
            RemoveLegacyShellKeys();
            DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(313));
            DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(288));
            DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(339));
            DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(292) + ShellClsid);
            DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(293) + ShellClassName);
            DeleteKeyTree(Registry.LocalMachine, StringTable.GetString(289));
            DeleteKeyTree(Registry.LocalMachine, StringTable.GetString(340));
            DeleteKeyTree(Registry.LocalMachine, StringTable.GetString(290) + ShellClsid);
            DeleteKeyTree(Registry.LocalMachine, StringTable.GetString(311) + ShellClassName);
            ClearShellExtensionCache();
            try
            {
                using (RegistryKey approvedHkcu = Registry.CurrentUser.OpenSubKey(StringTable.GetString(312), true))
                {
                    if (approvedHkcu != null)
                        approvedHkcu.DeleteValue(ShellClsid, false);
                }
            }
            catch { }
            try
            {
                using (RegistryKey approvedHklm = Registry.LocalMachine.OpenSubKey(ApprovedKeyPath, true))
                {
                    if (approvedHklm != null)
                        approvedHklm.DeleteValue(ShellClsid, false);
                }
            }
            catch { }
            // Deleting the ProgId tree also removes any classic verbs that RegisterClassicVerbs
            // wrote.
            DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(293) + ProgId);
            DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(295));
            DeleteKeyTree(Registry.CurrentUser, StringTable.GetString(341));
            try
            {
                using (RegistryKey legacyCap = Registry.CurrentUser.OpenSubKey(StringTable.GetString(310), true))
                {
                    if (legacyCap != null)
                        legacyCap.DeleteValue(StringTable.GetString(181), false);
                }
            }
            catch { }
            // Extension keys themselves are kept; only the default value and the list entry are
            // removed. For example, if the user points an extension at another ProgId after
            // install, that default no longer equals ProgId and stays as it is.
            foreach (string ext in Extensions)
            {
                try
                {
                    using (RegistryKey extKey = Registry.CurrentUser.OpenSubKey(StringTable.GetString(293) + ext, true))
                    {
                        // The continue leaves the using block normally, and disposing a null key
                        // does nothing.
                        if (extKey == null)
                            continue;
                        object def = extKey.GetValue(StringTable.GetString(27));
                        if (def != null && def.ToString() == ProgId)
                            extKey.DeleteValue(StringTable.GetString(27), false);
                        using (RegistryKey openWith = extKey.OpenSubKey(StringTable.GetString(304), true))
                        {
                            if (openWith != null)
                                openWith.DeleteValue(ProgId, false);
                        }
                    }
                }
                catch { }
            }

            NotifyAssociationsChanged();
        }

        /// <summary>
        /// Passing false to DeleteSubKeyTree makes a missing key a no-op. Every other exception,
        /// such as denied access, is swallowed too, so callers cannot tell whether the delete
        /// happened.
        /// </summary>
        private static void DeleteKeyTree(RegistryKey root, string subKey)
        {
            try
            {
                root.DeleteSubKeyTree(subKey, false);
            }
            catch { }
        }

        /// <summary>
        /// The catch also covers failure to load or bind the shell32 entry point, so the
        /// notification never stops Install or Uninstall.
        /// </summary>
        private static void NotifyAssociationsChanged()
        {
            try { SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero); }
            catch { }
        }
    }
}
