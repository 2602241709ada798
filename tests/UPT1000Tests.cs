/*
 * Checks UPT1000's hex-to-byte conversion and WriteLog's line format in the day's log file.
 */
using System;
using System.IO;
using UPT1000_VISANET_PE;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UPT1000Tests
{
    [Fact]
    public void ConvertHexStringToByteArrayTurnsHexIntoBytes()
    {
        Assert.Equal(new byte[] { 0x02, 0x4D, 0xDA }, new UPT1000().ConvertHexStringToByteArray("024DDA"));
    }

    [Fact]
    public void WriteLogAppendsStepAndMessage()
    {
        // A new GUID keeps an earlier log entry from matching.
        var message = Guid.NewGuid().ToString();
        new UPT1000().WriteLog("Prueba", message);
        var log = File.ReadAllText(@"c:\passlinepos\logs\TOTEM_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        Assert.Contains("Prueba".PadRight(20) + "-" + message + Environment.NewLine, log);
    }
}
