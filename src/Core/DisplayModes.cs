/*
 * Reads the primary display's modes from user32 EnumDisplaySettings on Windows. Enumerate asks for
 * mode numbers 0, 1, 2… until the call returns false, and keeps each width and height pair once.
 * Current asks for the mode in use by passing ENUM_CURRENT_SETTINGS. Both start from a DEVMODE
 * made by NewMode, because the API needs dmSize filled in before the call.
 */
using System.Runtime.InteropServices;

namespace BrideNex.Core;

/// <summary>Режимы основного монитора через user32 EnumDisplaySettings (только Windows).</summary>
public static class DisplayModes
{
    /// <summary>
    /// Passed as the mode number, this asks for the mode now in use rather than an indexed one.
    /// </summary>
    private const int ENUM_CURRENT_SETTINGS = -1;

    /// <summary>
    /// Field order and sizes follow the Win32 DEVMODEW layout, field by field; sequential layout
    /// with Unicode strings lets the marshaller copy it as is, so adding, removing or reordering a
    /// field shifts every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    /// <summary>
    /// dmSize tells the API how large the buffer is, so it is taken from the marshalled size of
    /// this struct.
    /// </summary>
    private static DEVMODE NewMode() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    /// <summary>Все разрешения монитора, без повторов (частоты и глубина цвета не различаются).</summary>
    public static List<Resolution> Enumerate()
    {
        var list = new List<Resolution>();
        var dm = NewMode();
        // The same dm is reused for every index, and the loop ends at the first index for which
        // the call reports false.
        for (int i = 0; EnumDisplaySettings(null, i, ref dm); i++)
        {
            var mode = new Resolution(dm.dmPelsWidth, dm.dmPelsHeight);
            // Modes that differ only by frequency or colour depth give equal width and height, so
            // the first one seen is kept and the list keeps the driver's order.
            if (!list.Contains(mode)) list.Add(mode);
        }
        return list;
    }

    /// <summary>Разрешение, которое стоит сейчас.</summary>
    public static Resolution Current()
    {
        var dm = NewMode();
        // If the call fails, callers get a default Resolution instead of an exception.
        return EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref dm)
            ? new Resolution(dm.dmPelsWidth, dm.dmPelsHeight)
            : default;
    }
}
