/*
 * Wraps one enumerated camera as an immutable object: every property has a private setter, so
 * FromCameraInfo is the only way to fill one.
 */
namespace F40Shared
{
    public class DeviceItem
    {
        public byte DeviceId { get; private set; }
        public int Port { get; private set; }
        public string SerialNumber { get; private set; }
        public string Name { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public static DeviceItem FromCameraInfo(F40Api.CAMERA_INFO_TS info)
        {
            // Widens the byte port to int and casts the uint sizes, so in an unchecked context a
            // width above int.MaxValue would turn negative.
            return new DeviceItem
            {
                DeviceId = info.deviceId,
                Port = info.port,
                SerialNumber = info.serialNumber,
                Name = info.deviceName,
                Width = (int)info.width,
                Height = (int)info.height
            };
        }
    }
}
