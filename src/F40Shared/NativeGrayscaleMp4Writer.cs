/*
 * Records frames to MP4 through a native encoder whose handle NativeEncoderHandle owns. WriteFrame
 * reduces each 16-bit frame into one reused 8-bit buffer and timestamps it from a frame counter. A
 * lock on that buffer serializes WriteFrame and Stop across threads.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace F40Shared
{
    // Encoder handle of NativeMFEncoder.dll, released with MFEnc_Destroy
    internal sealed class NativeEncoderHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Because ownsHandle is true, Dispose or finalization calls ReleaseHandle once; a handle
        /// of 0 or -1 counts as invalid.
        /// </summary>
        public NativeEncoderHandle() : base(true) { }

        protected override bool ReleaseHandle()
        {
            NativeMp4Encoder.MFEnc_Destroy(handle);
            return true;
        }
    }

    // Writes 16-bit frames as 8-bit grayscale (their high bytes) into an MP4
    internal sealed class NativeGrayscaleMp4Writer : IDisposable
    {
        private const uint QueueCapacity = 16;   // frames the encoder buffers
        private readonly NativeEncoderHandle _handle;
        private readonly int _width;
        private readonly int _fps;
        private readonly byte[] _gray8;
        private long _frameCount;

        /// <summary>
        /// Any nonzero HRESULT or invalid handle throws; fps must be nonzero because WriteFrame
        /// divides by it.
        /// </summary>
        public NativeGrayscaleMp4Writer(string path, int width, int height, int bitrateBps, int fps)
        {
            int hr = NativeMp4Encoder.MFEnc_Create(path, (uint)width, (uint)height, (uint)bitrateBps, QueueCapacity, out _handle);
            if (hr != 0 || _handle.IsInvalid)
                throw new InvalidOperationException($"MFEnc_Create failed: 0x{hr:X8}");

            _width = width;
            _fps = fps;
            _gray8 = new byte[width * height];
            Logger.Log($"Recording to {path}", LogType.Info);
        }

        public void WriteFrame(byte[] frame16, int offset)
        {
            lock (_gray8)
            {
                // frame16 must hold width*height little-endian samples from offset, and the odd
                // byte of each pair is taken, so 0x1234 stored as 34 12 becomes 0x12.
                for (int i = 0; i < _gray8.Length; i++)
                    _gray8[i] = frame16[offset + i * 2 + 1];   // high 8 bits

                // At 30 fps, frame 45 gets 45*10,000,000/30 = 15,000,000 (1.5 s); integer division
                // truncates, so frame 1 gets 333,333.
                long timestamp100ns = _frameCount * 10_000_000L / _fps;
                int hr = NativeMp4Encoder.MFEnc_WriteFrameWithTimestamp(_handle, _gray8, (uint)_width, timestamp100ns);
                if (hr != 0)
                    throw new InvalidOperationException($"MFEnc_WriteFrameWithTimestamp failed: 0x{hr:X8}");
                _frameCount++;
            }
        }

        public void Stop()
        {
            lock (_gray8)
            {
                int hr = NativeMp4Encoder.MFEnc_Stop(_handle);
                if (hr != 0)
                    throw new InvalidOperationException($"MFEnc_Stop failed: 0x{hr:X8}");
            }
        }

        public void Dispose()
        {
            _handle.Dispose();
        }
    }
}
