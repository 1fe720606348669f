/*
 * Drives an X-ray source through native calls into DentalXRayControlDLL.dll or, when the settings
 * ask for a fake trigger, through an XRaySim type loaded by reflection from F40EngLib.dll beside
 * the executable. Init must succeed before Fire, and after one success Init returns true at once.
 * On the hardware path, Fire first recomputes power and exposure from the configured dose and
 * calibration values, then triggers the board number InitXray reported. Failures reported by the
 * native calls or the simulator are logged and returned as false.
 */
using System.Runtime.InteropServices;
using System;
using System.Reflection;
using System.IO;

namespace F40Shared
{
    internal class Xray
    {
        /// <summary>
        /// Inclusive upper bound of the configured dose accepted by SetXrayFireParameters; the
        /// lower bound is 1.
        /// </summary>
        private const int MAX_XRAY_DOSE = 2499;
        private bool initialized = false;
        private XraySettings _settings;
        /// <summary>
        /// Null when the simulator assembly or type is absent or cannot be wrapped; only the
        /// fake-trigger paths read it.
        /// </summary>
        private XraySimWrapper xraySim;
        /// <summary>
        /// Binds the static Init and Fire methods once and invokes them by reflection, so the
        /// simulator assembly is not needed at compile time.
        /// </summary>
        private sealed class XraySimWrapper
        {
            private readonly MethodInfo _initMethod;
            private readonly MethodInfo _fireMethod;

            public XraySimWrapper(Type xraySimType)
            {
                _initMethod = xraySimType.GetMethod("Init", BindingFlags.Public | BindingFlags.Static);
                _fireMethod = xraySimType.GetMethod("Fire", BindingFlags.Public | BindingFlags.Static);

                if (_initMethod is null || _fireMethod is null)
                {
                    // Caught by LoadXraySim, which turns it into a null simulator.
                    throw new InvalidOperationException("F40EngLib.XRaySim does not have required Init() and Fire() static methods.");
                }
            }

            public bool Init()
            {
                try
                {
                    return (bool)_initMethod.Invoke(null, null);
                }
                catch (Exception ex)
                {
                    // Reflection wraps exceptions thrown by the target in
                    // TargetInvocationException, so the inner message is logged when present; a
                    // non-bool return also lands here through the failed cast.
                    Logger.Log("Error calling XRaySim.Init(): " + (ex.InnerException?.Message ?? ex.Message), LogType.Info);
                    return false;
                }
            }

            public bool Fire(uint devId)
            {
                try
                {
                    // The device id is boxed as uint, so the simulator's Fire parameter must
                    // accept a uint, or Invoke throws and this returns false.
                    return (bool)_fireMethod.Invoke(null, new object[] { devId });
                }
                catch (Exception ex)
                {
                    Logger.Log("Error calling XRaySim.Fire(): " + (ex.InnerException?.Message ?? ex.Message), LogType.Info);
                    return false;
                }
            }
        }

        // DLL Imports
        [DllImport("DentalXRayControlDLL.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int InitXray(ref int boardNum);

        [DllImport("DentalXRayControlDLL.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int SetPower(int boardNum, UInt16 kVp, uint mA);

        [DllImport("DentalXRayControlDLL.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int SetExposure(int boardNum, UInt32 exposure, UInt32 heaterSetup, UInt32 heaterHold);

        [DllImport("DentalXRayControlDLL.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int TriggerXray(int boardNum);

        /// <summary>
        /// Passed by reference to InitXray, which may replace it; the value it holds afterwards is
        /// used by every later native call.
        /// </summary>
        private int boardNum = 1;

        public Xray(AppSettings appSettings)
        {
            _settings = appSettings.Xray;
            xraySim = LoadXraySim();
        }

        /// <summary>
        /// A missing file, a missing type, missing methods or any load error yields null instead of
        /// an exception, leaving simulation unavailable while hardware mode still works.
        /// </summary>
        private XraySimWrapper LoadXraySim()
        {
            try
            {
                string assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "F40EngLib.dll");
                if (!File.Exists(assemblyPath))
                {
                    return null;
                }

                Assembly assembly = Assembly.LoadFrom(assemblyPath);
                Type xraySimType = assembly.GetType("F40EngLib.XRaySim");
                if (xraySimType is null)
                {
                    return null;
                }

                return new XraySimWrapper(xraySimType);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // PUBLIC: Initialize xray sub system
        public bool Init()
        {
            if (initialized)
            {
                return true;
            }

            // In fake-trigger mode the native library is not called; success depends only on the
            // simulator's Init.
            if (_settings.FakeTrigger)
            {
                try
                {
                    if (xraySim == null || !xraySim.Init())
                    {
                        Logger.Log("Failed to init X-ray Simulation", LogType.Info);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("Error initializing X-ray simulation: " + ex.Message, LogType.Info);
                    return false;
                }

                initialized = true;
                Logger.Log("InitXray() done", LogType.Info);
                return true;
            }

            int ret = InitXray(ref boardNum);
            Logger.Log($"InitXray() returns {ret}. BoardNum = {boardNum}", LogType.Info);
            // Only a return of 0 counts as success; any other value leaves initialized false, so
            // the next call retries.
            if (ret == 0) initialized = true;

            return initialized;
        }

        public bool SetXrayFireParameters(UInt16 uGy)
        {
            uint bigMa;
            uint exposure = 0;

            if (!Init())
            {
                Logger.Log("Failed initialize x ray system", LogType.Info);
                return false;
            }

            // Accepts configured doses from 1 through 2499; the branch below then maps the dose
            // linearly to an exposure value.
            if (_settings.UGy < 1 || _settings.UGy > MAX_XRAY_DOSE)
            {
                Logger.Log($"SetXrayFireParameters Error : uGy must be between 0 and {MAX_XRAY_DOSE}",LogType.Info);
                return false;
            }

            // Setting gains for different areas (7mA and 4mA)
            if (_settings.UGy > 195)
            {
                Logger.Log($"uGy={_settings.UGy} > 195", LogType.Info);
                bigMa = 1;	//7mA
                // Exposure = (dose − offset) / slope + fixed offset, truncated by the cast; for
                // example, 300 with the defaults and GfixOf7ma at 0 gives (300 − 1.5501) / 1.6677
                // ≈ 178.96, so 178.
                exposure = (uint)((_settings.UGy - _settings.G7maOf) / _settings.G7maSI + _settings.GfixOf7ma);
            }
            else
            {
                Logger.Log($"uGy={_settings.UGy} <= 195",LogType.Info);
                bigMa = 0;	//4mA
                // With the defaults and GfixOf4ma at 0, a dose of 100 gives (100 + 0.2091) /
                // 0.9672 ≈ 103.61, truncated to 103.
                exposure = (uint)((_settings.UGy - _settings.G4maOf) / _settings.G4maSI + _settings.GfixOf4ma);
            }

            int retPower = SetPower(boardNum, (ushort)_settings.KVp, bigMa);
            // Both native calls run before either result is checked, and zero from each means
            // success; the two heater arguments are fixed at 600.
            int retExposure = SetExposure(boardNum, exposure, 600, 600);
            if (retPower != 0 || retExposure != 0)
            {
                Logger.Log($"SetXrayFireParameters Error : SetPower() returns {retPower}, SetExposure() returns {retExposure}", LogType.Info);
                return false;
            }

            Logger.Log($"SetXrayFireParameters(uGy={_settings.UGy}, kVp={_settings.KVp}) done", LogType.Info);
            return true;
        }


        public bool Fire(byte devId)
        {
            // Fire does not call Init itself, so Init must already have succeeded; on the hardware
            // path SetXrayFireParameters calls Init again, which then returns at once.
            if (!initialized)
            {
                Logger.Log("X-ray system is not initialized", LogType.Info);
                return false;
            }

            if (_settings.FakeTrigger) // The fake trigger is useful to emulate most functions during debug phase 
            {
                try
                {
                    Logger.Log("Fire X-ray Simulation", LogType.Info);
                    if (xraySim == null || !xraySim.Fire(devId))
                    {
                        Logger.Log("Failed to fire X-ray simulation", LogType.Info);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("Error firing X-ray in simulation mode: " + ex.Message, LogType.Info);
                    return false;
                }

                return true;
            }
            // Power and exposure are reapplied before every hardware trigger, so settings changed
            // since the last shot take effect.
            if (!SetXrayFireParameters((UInt16)_settings.UGy))
                return false;

            int retTrigger = TriggerXray(boardNum);
            Logger.Log($"TriggerXray(Brd={boardNum}, uGy={_settings.UGy}, kVp={_settings.KVp}) returns {retTrigger}", LogType.Info);
            return retTrigger == 0;
        }
    }
}
