using System;

namespace F40Shared
{
    internal static class Logger
    {
        // Raised for every message; MainViewModel shows them in the log list
        public static event Action<string, LogType> MessageLogged;

        public static void Log(string message, LogType type = LogType.Info)
        {
            MessageLogged?.Invoke(message, type);
        }

        // Logs an error naming the SDK function when it did not return 0
        public static void LogIfError(uint ret, string function)
        {
            if (ret != 0)
                Log($"{function} failed: {GetErrorName(ret)}", LogType.Error);
        }

        public static string GetErrorName(uint ret)
        {
            return ret == 0 ? "OK" : $"error {ret} (0x{ret:X8})";
        }
    }

    public class LogEntry
    {
        public string Message { get; }
        public LogType Type { get; }

        public LogEntry(string message, LogType type)
        {
            Message = message;
            Type = type;
        }
    }
}
