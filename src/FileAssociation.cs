/*
 * Registers and removes this program as a .pdf handler for the current user only, writing under
 * HKEY_CURRENT_USER. Register writes a ProgID with icon and open command, adds it to the .pdf Open
 * With list, writes an Applications entry and a Capabilities key listed under
 * RegisteredApplications; Unregister deletes these best-effort. IsRegistered only checks that the
 * Capabilities key exists, and OpenWindowsDefaultApps sends the user to the system settings where
 * the default app is picked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PdfTextEditor
{
    /// <summary>
    /// 현재 사용자(HKCU) 범위로 .pdf ProgID·Capabilities 등록/해제
    /// </summary>
    public static class FileAssociation
    {
        private const string ProgId = "PdfTextEditor.PDF";
        private const string AppName = "PDF 편집기";
        private const string CapabilitiesKey = @"Software\PdfTextEditor\Capabilities";
        private const string RegisteredAppsKey = @"Software\RegisteredApplications";

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Tries the process path, then the main module file, then the assembly location, and
        /// finally a file name under the app base directory; the result is always made a full path.
        /// </summary>
        public static string ExePath
        {
            get
            {
                var path = Environment.ProcessPath ??
                    Process.GetCurrentProcess().MainModule?.FileName ??
                    Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(AppContext.BaseDirectory, "PdfTextEditor.exe");
                return Path.GetFullPath(path);
            }
        }

        /// <summary>
        /// Presence of the Capabilities key alone counts as registered; registry errors read as not
        /// registered.
        /// </summary>
        public static bool IsRegistered()
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(CapabilitiesKey);
                return k != null;
            }
            catch
            {
                return false;
            }
        }

        public static bool Register()
        {
            var exe = ExePath;
            // Throws rather than writing commands that point at an exe that does not exist.
            if (!File.Exists(exe))
                throw new FileNotFoundException("실행 파일을 찾을 수 없습니다. 설치/게시된 exe로 실행해 주세요.", exe);
            // Both paths are quoted so spaces survive; for an exe at C:\Apps\PdfTextEditor.exe the
            // command is "C:\Apps\PdfTextEditor.exe" "%1", the shell putting the opened file in
            // place of %1, and the icon is index 0 of the exe.
            var cmd = $"\"{exe}\" \"%1\"";
            var icon = $"\"{exe}\",0";

            using (var k = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}"))
            {
                k.SetValue("", "PDF 문서");
                k.SetValue("FriendlyTypeName", "PDF 문서 (PDF 편집기)");
                using (var i = k.CreateSubKey("DefaultIcon"))
                    i.SetValue("", icon);
                using (var s = k.CreateSubKey(@"shell\open"))
                {
                    s.SetValue("", "PDF 편집기로 열기");
                    using var c = s.CreateSubKey("command");
                    c.SetValue("", cmd);
                }
            }

            // An empty value of kind None named after the ProgID lists the program in Open With
            // without changing the default handler.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
                k.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);

            using (var k = Registry.CurrentUser.CreateSubKey($@"Software\Classes\Applications\{Path.GetFileName(exe)}\shell\open\command"))
                k.SetValue("", cmd);

            // 앱 능력: Windows 기본 앱 / 연결 프로그램 UI에 노출
            using (var k = Registry.CurrentUser.CreateSubKey(CapabilitiesKey))
            {
                k.SetValue("ApplicationName", AppName);
                k.SetValue("ApplicationDescription", "텍스트·이미지·서명을 편집할 수 있는 PDF 편집기");
                using var fa = k.CreateSubKey("FileAssociations");
                fa.SetValue(".pdf", ProgId);
            }
            using (var k = Registry.CurrentUser.CreateSubKey(RegisteredAppsKey))
                k.SetValue("PdfTextEditor", CapabilitiesKey);

            // A failed shell notification is ignored, so Register returns true once the registry
            // writes succeed; registry failures propagate as exceptions.
            try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { /* ignore */ }
            return true;
        }

        public static void Unregister()
        {
            // Each step has its own try block and missing keys or values are tolerated, so one
            // failure does not stop the rest; deleting Software\PdfTextEditor also removes the
            // Capabilities key that IsRegistered checks.
            try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{ProgId}", false); } catch { /* ignore */ }
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids", true);
                k?.DeleteValue(ProgId, false);
            }
            catch { /* ignore */ }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\PdfTextEditor", false); } catch { /* ignore */ }
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(RegisteredAppsKey, true);
                k?.DeleteValue("PdfTextEditor", false);
            }
            catch { /* ignore */ }
            try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { /* ignore */ }
        }

        /// <summary>Windows 기본 앱 설정을 열고, 실패하면 제어판의 기본 프로그램을 엽니다.</summary>
        public static void OpenWindowsDefaultApps()
        {
            try
            {
                Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
            }
            catch
            {
                try
                {
                    Process.Start(new ProcessStartInfo("control", "/name Microsoft.DefaultPrograms") { UseShellExecute = true });
                }
                catch { /* ignore */ }
            }
        }
    }
}
