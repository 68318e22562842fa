/*
 * Sets up the WPF application at startup. It installs a UI-thread crash dialog and switches the
 * whole process to software rendering when it runs under Wine or when AppConfig forces it. Wine is
 * detected by asking the loaded ntdll for a wine_get_version export.
 */
using System;
using System.Windows;
using BrideNex.Core;

namespace BrideNex
{
    public partial class App : Application
    {
        // Win32 API для проверки Wine
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern nint GetModuleHandle(string name);

        /// <summary>
        /// Export names are byte strings, so this import uses CharSet.Ansi, unlike GetModuleHandle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern nint GetProcAddress(nint module, string name);

        protected override void OnStartup(StartupEventArgs e)
        {
            // Subscribed first, so UI-thread exceptions raised later in startup still reach the
            // dialog.
            DispatcherUnhandledException += OnUnhandled;

            // Wine не поддерживает аппаратное ускорение D3D — включаем software rendering
            if (IsWine() || AppConfig.ForceSoftwareRender)
            {
                // Set before base.OnStartup, so it applies before any window renders.
                System.Windows.Media.RenderOptions.ProcessRenderMode =
                    System.Windows.Interop.RenderMode.SoftwareOnly;
            }

            base.OnStartup(e);
        }

        /// <summary>Проверяет что мы работаем под Wine (Linux/macOS).</summary>
        public static bool IsWine()
        {
            // Any P/Invoke failure, such as a missing kernel32, is treated as not Wine.
            try
            {
                nint hNtdll = GetModuleHandle("ntdll.dll");
                if (hNtdll == IntPtr.Zero) return false;
                // Only Wine's ntdll exports this name, so a nonzero address means Wine.
                return GetProcAddress(hNtdll, "wine_get_version") != IntPtr.Zero;
            }
            catch { return false; }
        }

        private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("Непредвиденная ошибка:\n\n" + e.Exception.Message,
                "BrideNex", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the app running after the dialog closes.
            e.Handled = true;
        }
    }
}
