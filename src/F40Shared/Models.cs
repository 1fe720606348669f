/*
 * Shared log category enum and P/Invoke declarations for a native MP4 encoder DLL. The encoder
 * takes grayscale frames from either a managed byte array or an unmanaged pointer, with or without
 * a timestamp in 100 ns units.
 */
using System;
using System.Runtime.InteropServices;

namespace F40Shared;

/// <summary>
/// The log color converter builds resource keys such as LogErrorBrush from these member names.
/// Renaming a member therefore changes which themed brush is looked up.
/// </summary>
public enum LogType
{
    Info,
    Error,
    Callback,
    Message
}

// ── NativeMp4Encoder P/Invoke ──────────────────────────────────

internal static class NativeMp4Encoder
{
    private const string DllName = "NativeMFEncoder.dll";

    /// <summary>
    /// CharSet.Unicode marshals outputPath as UTF-16. ExactSpelling skips any A or W suffix lookup,
    /// so the export name must match exactly.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int MFEnc_Create(
        string outputPath, uint width, uint height, uint bitrateBps, uint queueCapacity, out NativeEncoderHandle outHandle);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
    public static extern int MFEnc_WriteFrame(
        NativeEncoderHandle handle, [In] byte[] grayscaleData, uint strideBytes);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
    public static extern int MFEnc_WriteFrameWithTimestamp(
        NativeEncoderHandle handle, [In] byte[] grayscaleData, uint strideBytes, long timestamp100ns);

    /// <summary>
    /// This IntPtr overload passes an existing unmanaged buffer instead of marshaling a byte array.
    /// The stride is given in bytes.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
    public static extern int MFEnc_WriteFrame(
        NativeEncoderHandle handle, IntPtr grayscaleData, uint strideBytes);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
    public static extern int MFEnc_WriteFrameWithTimestamp(
        NativeEncoderHandle handle, IntPtr grayscaleData, uint strideBytes, long timestamp100ns);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
    public static extern int MFEnc_GetDroppedFrameCount(
        NativeEncoderHandle handle, out uint outCount);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
    public static extern int MFEnc_Stop(NativeEncoderHandle handle);

    /// <summary>
    /// Destroy takes a raw IntPtr rather than the NativeEncoderHandle that the other entry points
    /// use.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall, ExactSpelling = true)]
    public static extern void MFEnc_Destroy(IntPtr handle);
}
