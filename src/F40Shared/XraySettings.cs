/*
 * Calibration and mode values read by Xray: offsets and slopes for the two current ranges, the
 * fixed exposure offsets, KVp, the simulation switch and the dose, which defaults to 100.
 */
namespace F40Shared
{
    internal class XraySettings
    {
        public double G7maOf { get; set; } = 1.5501;
        public double G4maOf { get; set; } = -0.2091;
        public double G7maSI { get; set; } = 1.6677;
        public double G4maSI { get; set; } = 0.9672;
        public double GfixOf7ma { get; set; }
        public double GfixOf4ma { get; set; }
        public int KVp { get; set; }
        public bool FakeTrigger { get; set; }
        public int UGy { get; set; } = 100;
    }
}
