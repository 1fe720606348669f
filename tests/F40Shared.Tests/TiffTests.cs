/*
 * Round-trips a 5x3 16-bit frame through SaveTiff16 and ReadTiff16, then checks that reading it
 * with width and height swapped throws.
 */
using System;
using System.IO;
using F40Shared;
using Xunit;

public class TiffTests
{
    [Fact]
    public void Frame_RoundTrips_AndWrongSizeIsRefused()
    {
        const int width = 5, height = 3;
        var frame = new byte[width * height * 2];
        // The byte cast wraps, so i=37 gives 259, stored as 3.
        for (int i = 0; i < frame.Length; i++) frame[i] = (byte)(i * 7);
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tif");
        try
        {
            Tiff.SaveTiff16(path, frame, width, height);

            var read = new byte[frame.Length];
            Tiff.ReadTiff16(path, read, width, height);
            Assert.Equal(frame, read);

            // The 3x5 buffer is the same 30 bytes, so only the swapped dimensions differ.
            Assert.Throws<Exception>(() => Tiff.ReadTiff16(path, new byte[height * width * 2], height, width));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
