/*
 * Declares the F40API.dll entry points and the structs they exchange, so the program reaches the
 * camera SDK through static methods whose status codes Logger.LogIfError reports. Field order and
 * MarshalAs sizes fix the byte layout the DLL reads and writes. Text comes back either as
 * ByValTStr strings inside structs or through caller byte buffers that BytesToAnsi decodes.
 * fiAPI_EnumerateDevices fills a caller-allocated array, which is copied back because of [In,
 * Out], and the byte deviceId it reports is the devId the device calls take.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace F40Shared;

// ── F40API P/Invoke ────────────────────────────────────────────
// Every function returns 0 on success, else an SDK error code (see Logger.GetErrorName).

public static class F40Api
{
    /// <summary>
    /// The DLL is loaded when one of these imports is first called, not when the class loads; if it
    /// cannot be found, that call throws DllNotFoundException.
    /// </summary>
    private const string DllName = "F40API.dll";

    /// <summary>
    /// The delegate handed to fiAPI_RegisterCallbackFn must stay referenced from managed code while
    /// the SDK may call it, or the garbage collector can reclaim it and its native thunk.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate uint EventCallbackFn(IntPtr pClass, uint msg, uint wParam, IntPtr lParam);

    /// <summary>
    /// With CharSet.Ansi each ByValTStr field is an inline, NUL-terminated char array of SizeConst
    /// bytes, so a serial number holds at most 31 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct CAMERA_INFO_TS
    {
        public byte deviceId;
        public byte port;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string serialNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string deviceName;
        public uint width;
        public uint height;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TEMPERATURE_REPORT_TS
    {
        public double deviceTemperature;
        public double usbCurrent;
    }

    // Sequence settings handed to fiAPI_StartSequenceCapture (see CaptureSettings)
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SEQUENCE_SETTINGS_TS
    {
        public uint numFrame;           // 0: capture until aborted
        public uint triggerType;
        public uint lightSource;
        public uint intType;
        public uint fireType;
        public uint delay1;
        public uint delay2;
        public uint trigThres;
        public uint hitThres;
        public uint expUncertainty;
        /// <summary>
        /// A bool field marshals as a 4-byte Win32 BOOL by default, so appBuf and saveImage each
        /// take four bytes between the uint fields.
        /// </summary>
        public bool appBuf;
        public uint bufSize;
        public bool saveImage;
        public uint fileType;           // FLF, TIFF, Teradyne, RAW
        /// <summary>
        /// Each path field is an inline 260-byte ANSI array; a longer string is truncated to 259
        /// characters plus the terminating NUL.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string imageFileFolder;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string imageFileName;
    }

    // ── Life cycle ──
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SetCorrectionFileFolder(string folder);

    /// <summary>
    /// String arguments marshal as ANSI, the DllImport default CharSet, and are copied into a
    /// temporary native buffer for the duration of the call.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SetLogFileFolder(string folder);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_EnableLog(uint enable);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SetLogLevel(uint level);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SetLogMedia(uint media, string logFile, bool append, bool flush, uint maxSize, bool rollOver);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_Initialize(IntPtr hwnd, uint options, bool loadCorrectionData);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_RegisterCallbackFn(EventCallbackFn callback, IntPtr context);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_Exit();

    // ── Devices ──
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_EnumerateDevices([In, Out] CAMERA_INFO_TS[] devices, int maxDevices, ref int actualDevices);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SetActiveDevice(byte devId);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_GetDeviceTemperature(byte devId, ref double temperature, uint sensor);

    // ── Device information ──
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_QueryManufacturerName(byte devId, byte[] buffer, uint size);

    /// <summary>
    /// Queries of this form write NUL-terminated text into the caller's byte array. The size
    /// argument should be that array's length, and BytesToAnsi turns the result into a string.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_QueryHwVersion(byte devId, byte[] buffer, uint size);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_QueryPartNumber(byte devId, byte[] buffer, uint size);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_QueryDllVersion(byte devId, byte[] buffer, uint size);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_QueryDriverVersion(byte devId, byte[] buffer, uint size);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_QueryPcbRev(byte devId, byte[] buffer, uint size);

    /// <summary>
    /// Unlike the other queries, no buffer sizes are passed, so both arrays must already be large
    /// enough for whatever the DLL writes.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_QueryFirmwareVersion(byte devId, byte[] mcuVersion, byte[] fpgaVersion);

    /// <summary>
    /// Returns the flag itself rather than a status code; a bool return marshals from a 4-byte
    /// BOOL, and any nonzero value reads as true.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern bool fiAPI_IsCorrectionDataLoaded(byte devId);

    /// <summary>
    /// Both counters are written through ref arguments, and the timestamp is written as text into
    /// the byte array, again without a size argument.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_QueryImageCounterInfo(byte devId, ref uint manufacturingCount, ref uint calibrationCount, byte[] timestamp);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_ResetImageCounter(byte devId);

    // ── Device settings ──
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SetIntegrationTime(byte devId, uint intTime);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SetCaptureMode(byte devId, uint mode);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SetGainMode(byte devId, uint mode);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SetBinningMode(byte devId, uint mode);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SetDynamicLineCorrection(byte devId, bool enable);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SetMedianFilter(byte devId, bool enable);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SetDirectHit(byte devId, bool enable);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SetDeviceTemperatureThres(byte devId, double warnThres, double errorThres);

    // ── Sequence capture ──
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_StartSequenceCapture(byte devId, ref SEQUENCE_SETTINGS_TS settings);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_AbortSequenceCapture(byte devId);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern uint fiAPI_SendSequenceTrigger(byte devId);

    /// <summary>ANSI text of a buffer filled by the SDK, up to the first NUL.</summary>
    public static string BytesToAnsi(byte[] bytes)
    {
        // IndexOf yields -1 when the buffer holds no NUL, and then the whole array is decoded.
        // Latin1 maps each byte to one char, so {0x41, 0x42, 0, 0x43} yields "AB".
        int len = Array.IndexOf(bytes, (byte)0);
        return Encoding.Latin1.GetString(bytes, 0, len < 0 ? bytes.Length : len);
    }
}
