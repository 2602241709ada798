using System;
using UPT1000_VISANET_PE;

public class Program
{
    /// <summary>
    /// Envía una venta al Pinpad: dotnet run --project example -- n tramaHex
    /// </summary>
    public static void Main(string[] args)
    {
        // args[0] is the port number n, opened as COMn; args[1] is the sale frame in hexadecimal.
        var pinpad = new UPT1000 { CommPort = int.Parse(args[0]) };
        var trxRespData = "";
        var retCode = 0;
        pinpad.PinpadOpen();
        Console.WriteLine("SendSale: " + pinpad.SendSale(args[1], ref trxRespData, ref retCode));
        Console.WriteLine("RetCode: " + retCode);
        Console.WriteLine("TrxRespData: " + trxRespData);
        pinpad.PinpadClose();
    }
}
