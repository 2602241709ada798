// Stand-in for the Verifone UPT1000 pinpad, not the device: it ACKs a frame whose LRC is right
// and answers it with its own body and the result tag 1B 01, or NAKs it; "off" answers nothing,
// "ack" only the ACK. socat joins it to the library by a virtual serial cable: the library
// opens COM<n>, the stand-in PINPAD<n>.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

public class Pinpad : IDisposable
{
    readonly Process Socat;
    readonly SerialPort Port;
    readonly string Result;
    readonly string[] Links;
    volatile bool Stopped;

    /// <summary>
    /// Tramas y bytes recibidos del host, en orden.
    /// </summary>
    public readonly ConcurrentQueue<byte[]> Received = new ConcurrentQueue<byte[]>();

    /// <summary>
    /// Crea el cable COMn - PINPADn y atiende en PINPADn con el resultado dado: "1", "0", "none", "ack" u "off".
    /// </summary>
    public Pinpad(int commPort, string result)
    {
        Result = result;
        Links = new[] { "COM" + commPort, "PINPAD" + commPort };
        Array.ForEach(Links, File.Delete);
        Socat = Process.Start("socat", $"pty,raw,echo=0,link={Links[0]} pty,raw,echo=0,link={Links[1]}");
        while (!Array.TrueForAll(Links, File.Exists))
        {
            Thread.Sleep(50);
        }
        Port = new SerialPort(Links[1], 9600, Parity.None, 8, StopBits.One);
        Port.Open();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        try
        {
            while (true)
            {
                var frame = Record(ReadFrame());
                if (Result == "off")
                {
                    continue;
                }
                if (Lrc(frame) != frame[frame.Length - 1])
                {
                    Port.Write(new byte[] { 0x15 }, 0, 1);
                    continue;
                }
                var response = new List<byte> { 0x02 };
                response.AddRange(frame[1..^2]);
                if (Result != "none")
                {
                    response.AddRange(new byte[] { 0x1B, 0x01, 0x00, 0x01, (byte)Result[0] });
                }
                response.AddRange(new byte[] { 0x03, 0x00 });
                response[response.Count - 1] = Lrc(response.ToArray());
                Port.Write(new byte[] { 0x06 }, 0, 1);
                if (Result == "ack")
                {
                    continue;
                }
                Port.Write(response.ToArray(), 0, response.Count);
                Record(new[] { (byte)Port.ReadByte() });
                if (Result == "1")
                {
                    Record(ReadFrame());
                }
            }
        }
        catch (Exception) when (Stopped)
        {
        }
    }

    byte[] ReadFrame()
    {
        while (Port.ReadByte() != 0x02)
        {
        }
        var frame = new List<byte> { 0x02 };
        while (frame[frame.Count - 1] != 0x03)
        {
            frame.Add((byte)Port.ReadByte());
        }
        frame.Add((byte)Port.ReadByte());
        return frame.ToArray();
    }

    byte[] Record(byte[] data)
    {
        Received.Enqueue(data);
        Console.WriteLine("Received: " + BitConverter.ToString(data));
        return data;
    }

    // XOR de los bytes tras STX hasta ETX inclusive.
    static byte Lrc(byte[] frame)
    {
        byte lrc = 0;
        for (var i = 1; i < frame.Length - 1; i++)
        {
            lrc ^= frame[i];
        }
        return lrc;
    }

    public void Dispose()
    {
        Stopped = true;
        Port.Close();
        Socat.Kill();
        Socat.WaitForExit();
        Array.ForEach(Links, File.Delete);
    }

    public static void Main(string[] args)
    {
        using (var pinpad = new Pinpad(int.Parse(args[0]), args.Length > 1 ? args[1] : "1"))
        {
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            Console.WriteLine("Pinpad ready on COM" + args[0] + ". Ctrl+C stops it.");
            stop.Wait();
        }
    }
}
