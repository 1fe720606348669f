/*
 * Shows read-only identity, version and counter information for one detector, with commands to
 * re-read its temperature and reset its image counter. Identity values are computed from the
 * DeviceItem on each read. Version, correction-data, temperature and counter strings are filled by
 * device API queries in the constructor. They start as a dash, which stays for any query that
 * fails or is skipped. Every query and command does nothing when no device was given.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using F40Demo.Services;
using F40Shared;

namespace F40Demo.ViewModels
{
    public class DeviceInfoViewModel : INotifyPropertyChanged
    {
        private readonly DeviceItem      _device;
        private readonly DeviceService   _deviceSvc;

        // ── Identity ─────────────────────────────────────────────────
        public string DeviceId     => _device?.DeviceId.ToString() ?? "—";
        /// <summary>
        /// Computed from the device on every read and never raise a change notice, so bindings read
        /// them once. With no device each shows a dash.
        /// </summary>
        public string Port         => _device?.Port.ToString()     ?? "—";
        public string SerialNumber => _device?.SerialNumber        ?? "—";
        public string DeviceName   => _device?.Name                ?? "—";
        public string Resolution   => _device != null
            ? $"{_device.Width} × {_device.Height}" : "—";

        // ── Version info (read from API) ──────────────────────────────
        private string _manufacturer = "—";
        public string Manufacturer
        {
            get => _manufacturer;
            private set { _manufacturer = value; OnPropertyChanged(nameof(Manufacturer)); }
        }

        private string _hwVersion = "—";
        public string HwVersion
        {
            get => _hwVersion;
            private set { _hwVersion = value; OnPropertyChanged(nameof(HwVersion)); }
        }

        private string _partNumber = "—";
        public string PartNumber
        {
            get => _partNumber;
            private set { _partNumber = value; OnPropertyChanged(nameof(PartNumber)); }
        }

        private string _dllVersion = "—";
        public string DllVersion
        {
            get => _dllVersion;
            private set { _dllVersion = value; OnPropertyChanged(nameof(DllVersion)); }
        }

        private string _mcuVersion = "—";
        public string McuVersion
        {
            get => _mcuVersion;
            private set { _mcuVersion = value; OnPropertyChanged(nameof(McuVersion)); }
        }

        private string _fpgaVersion = "—";
        public string FpgaVersion
        {
            get => _fpgaVersion;
            private set { _fpgaVersion = value; OnPropertyChanged(nameof(FpgaVersion)); }
        }

        private string _driverVersion = "—";
        public string DriverVersion
        {
            get => _driverVersion;
            private set { _driverVersion = value; OnPropertyChanged(nameof(DriverVersion)); }
        }

        private string _pcbRevision = "—";
        public string PcbRevision
        {
            get => _pcbRevision;
            private set { _pcbRevision = value; OnPropertyChanged(nameof(PcbRevision)); }
        }

        private string _cfLoaded = "—";
        public string CfLoaded
        {
            get => _cfLoaded;
            private set { _cfLoaded = value; OnPropertyChanged(nameof(CfLoaded)); }
        }

        private string _deviceTemperature = "—";
        public string DeviceTemperature
        {
            get => _deviceTemperature;
            private set { _deviceTemperature = value; OnPropertyChanged(nameof(DeviceTemperature)); }
        }

        private string _manuCount = "—";
        public string ManuCount
        {
            get => _manuCount;
            private set { _manuCount = value; OnPropertyChanged(nameof(ManuCount)); }
        }

        private string _calibCount = "—";
        public string CalibCount
        {
            get => _calibCount;
            private set { _calibCount = value; OnPropertyChanged(nameof(CalibCount)); }
        }

        private string _lastTimestamp = "—";
        public string LastTimestamp
        {
            get => _lastTimestamp;
            private set { _lastTimestamp = value; OnPropertyChanged(nameof(LastTimestamp)); }
        }

        public RelayCommand RefreshTempCommand  { get; }
        public RelayCommand ResetCounterCommand { get; }

        public DeviceInfoViewModel(DeviceItem device, DeviceService svc)
        {
            _device    = device;
            _deviceSvc = svc;

            // Both commands are disabled without a device; the refresh command reruns the same
            // temperature query the constructor uses.
            RefreshTempCommand  = new RelayCommand(QueryDeviceTemp, () => _device != null);
            ResetCounterCommand = new RelayCommand(ResetCounter,    () => _device != null);

            QueryDeviceFields();
        }

        /// <summary>
        /// Reads all version strings, the correction-data flag, the temperature and the counters.
        /// The version queries share one try block, so an exception stops the rest of them. For
        /// example, if the part-number query throws, the DLL, driver, PCB, MCU and FPGA fields stay
        /// a dash. The correction-data check has its own try, so it runs whatever happened above.
        /// </summary>
        private void QueryDeviceFields()
        {
            if (_device == null) 
                return;
            byte id = _device.DeviceId;
            try
            {
                // One 256-byte buffer is reused for each string query, so each result is converted
                // to text right after its call, before the next query writes into the buffer.
                var buf = new byte[256];
                F40Api.fiAPI_QueryManufacturerName(id, buf, 256);
                Manufacturer = F40Api.BytesToAnsi(buf);

                F40Api.fiAPI_QueryHwVersion(id, buf, 256);
                HwVersion = F40Api.BytesToAnsi(buf);

                F40Api.fiAPI_QueryPartNumber(id, buf, 256);
                PartNumber = F40Api.BytesToAnsi(buf);

                F40Api.fiAPI_QueryDllVersion(id, buf, 256);
                DllVersion = F40Api.BytesToAnsi(buf);

                F40Api.fiAPI_QueryDriverVersion(id, buf, 256);
                DriverVersion = F40Api.BytesToAnsi(buf);

                F40Api.fiAPI_QueryPcbRev(id, buf, 256);
                PcbRevision = F40Api.BytesToAnsi(buf);

                // The firmware query fills two separate buffers in one call, one for the MCU
                // version and one for the FPGA version.
                var mcu  = new byte[256];
                var fpga = new byte[256];
                F40Api.fiAPI_QueryFirmwareVersion(id, mcu, fpga);
                McuVersion  = F40Api.BytesToAnsi(mcu);
                FpgaVersion = F40Api.BytesToAnsi(fpga);
            }
            catch { /* ignore if DLL functions are unavailable */ }

            // CF loaded
            try
            {
                bool cfLoaded = F40Api.fiAPI_IsCorrectionDataLoaded(id);
                CfLoaded = cfLoaded ? "Yes" : "No";
            }
            catch { }

            QueryDeviceTemp();
            QueryCounters();
        }

        /// <summary>
        /// A return code of 0 means success, and the value is shown with two decimals; for example
        /// 36.456 becomes "36.46 °C". On any other code an error is logged and the previous text is
        /// kept, which is a dash on the first run.
        /// </summary>
        private void QueryDeviceTemp()
        {
            if (_device == null) 
                return;
            double temp = 0.0;
            uint rtn = F40Api.fiAPI_GetDeviceTemperature(_device.DeviceId, ref temp, 0);
            if (rtn != 0)
            {
                Logger.Log("Failed to get device temperature", LogType.Error);
            }
            else
            {
                DeviceTemperature = $"{temp:F2} °C";
            }
        }

        /// <summary>
        /// Updates both counters and the last timestamp only when the query returns 0. Otherwise,
        /// or on an exception, they keep their previous text.
        /// </summary>
        private void QueryCounters()
        {
            if (_device == null) return;
            try
            {
                uint manuCnt  = 0, calibCnt = 0;
                var  tsBuf    = new byte[256];
                uint rtn = F40Api.fiAPI_QueryImageCounterInfo(
                    _device.DeviceId, ref manuCnt, ref calibCnt, tsBuf);
                if (rtn == 0)
                {
                    ManuCount     = manuCnt.ToString();
                    CalibCount    = calibCnt.ToString();
                    LastTimestamp = F40Api.BytesToAnsi(tsBuf);
                }
            }
            catch { }
        }

        /// <summary>
        /// After a successful reset only CalibCount is set to "0" locally. ManuCount and
        /// LastTimestamp keep the values last read, and nothing is queried again.
        /// </summary>
        private void ResetCounter()
        {
            if (_device == null) return;
            uint rtn = F40Api.fiAPI_ResetImageCounter(_device.DeviceId);
            if (rtn == 0)
            {
                CalibCount = "0";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
