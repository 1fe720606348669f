/*
 * Checks that LogIfError logs nothing for a return of 0, and logs exactly one Error-typed message
 * for a nonzero return; that message names the function and includes GetErrorName's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using F40Shared;
using Xunit;

public class LoggerTests
{
    [Fact]
    public void LogIfError_LogsErrorNamingFunction_OnlyForNonZero()
    {
        var logged = new List<(string Message, LogType Type)>();
        Action<string, LogType> handler = (m, t) => { lock (logged) logged.Add((m, t)); };
        Logger.MessageLogged += handler;
        try
        {
            Logger.LogIfError(0, "fiAPI_LoggerTestOk");
            Logger.LogIfError(5, "fiAPI_LoggerTestFail");
        }
        finally
        {
            // MessageLogged is static and shared across tests, so the handler is removed in
            // finally, and the asserts filter on the test's own function names.
            Logger.MessageLogged -= handler;
        }

        Assert.DoesNotContain(logged, e => e.Message.Contains("fiAPI_LoggerTestOk"));
        var error = Assert.Single(logged, e => e.Message.Contains("fiAPI_LoggerTestFail"));
        Assert.Equal(LogType.Error, error.Type);
        // For 5, GetErrorName gives "error 5 (0x00000005)".
        Assert.Contains(Logger.GetErrorName(5), error.Message);
    }
}
