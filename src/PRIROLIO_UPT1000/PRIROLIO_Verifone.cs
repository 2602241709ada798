/*
 * Runs a sale on a PIN pad over a serial port. PinpadOpen configures and opens the port, and
 * PinpadClose releases it. SendSale writes a sale frame given as hex and waits for a 0x06 ACK
 * byte, resending if none comes. It then gathers the reply, acknowledges it and pulls a result
 * code out of it. StrToHex relies on the port's Latin-1 encoding, so each received char maps back
 * to exactly one byte. CommPort must be set before PinpadOpen, and SendSale needs an open port.
 */
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System;
using System.IO;
using System.Threading;
using System.Globalization;

namespace UPT1000_VISANET_PE
{
    public class UPT1000
    {

        /// <summary>
        /// Created once in the constructor and shared by every method; its settings are applied
        /// only in OpenCommPort.
        /// </summary>
        readonly SerialPort PinPadPort;
        /// <summary>
        /// Read only when the port is opened, so changing it later has no effect until the port is
        /// closed and reopened.
        /// </summary>
        public int CommPort;

        /// <summary>
        /// Inicializa el objeto que maneja el puerto de comunicación con el Pinpad
        /// </summary>
        public UPT1000()
        {
            PinPadPort = new SerialPort();
            CommPort = 3;
        }

        /// <summary>
        /// Abre el puerto de comunicación con el Pinpad
        /// </summary>
        /// <returns>True si tiene éxito, False en otro caso.</returns>
        public Boolean PinpadOpen()
        {
            WriteLog("PinPadOpen", "Open Com Port");
            // OpenCommPort swallows open errors, so success is judged by IsOpen afterwards rather
            // than by its return value.
            if (!PinPadPort.IsOpen)
                OpenCommPort();

            if (PinPadPort.IsOpen)
                return true;

            WriteLog("PinPadOpen", "Can't open com port");
            return false;
        }

        /// <summary>
        /// Cierra el puerto de comunicación con el Pinpad
        /// </summary>
        /// <returns>True si tiene éxito, False en otro caso.</returns>
        public Boolean PinpadClose()
        {
            WriteLog("PinPadClose", "Closing Com Port");
            if (PinPadPort.IsOpen)
                PinPadPort.Close();

            if (!PinPadPort.IsOpen)
                return true;

            WriteLog("PinPadClose", "Can't close Com Port");
            return false;
        }

        ///<summary>
        ///Envía la solicitud de venta al PinPad y almacena la trama de respuesta de la transacción.
        ///<param name="frameHex">Trama de la solicitud de venta, en hexadecimal</param>
        ///<param name="TrxRespData">Resultado de la transacción.</param>
        ///<param name="RetCode">Código de la transacción realizada. El código 0 es error, Código 1 es aprobado.</param>
        ///<returns>True si tuvo éxito, False en otro caso</returns>
        public Boolean SendSale(string frameHex, ref string TrxRespData, ref int RetCode)
        {
            Boolean valor = false;
            // Leftover bytes are logged before being discarded, so stale data cannot be mistaken
            // for this sale's ACK.
            if (PinPadPort.BytesToRead != 0)
            {
                WriteLog("SendSale", "Reading Pending data from PinPad");
                WriteLog("SendSale", "Pending Data read from Pinpad: " + StrToHex(PinPadPort.ReadExisting(), 1));
            }
            WriteLog("SendSale", "Sending Sale");
            var frame = ConvertHexStringToByteArray(frameHex);
            PinPadPort.DiscardInBuffer();
            PinPadPort.DiscardOutBuffer();
            WriteLog("SendSale", "Hexa Data to send is: " + Regex.Replace(frameHex, ".{2}", "$0 "));
            var ReadRetries = 0;
            var bSend = false;
            // Up to three sends. A timeout or a first byte other than 0x06 both cause a resend,
            // and ReadRetries counts sends, not reads.
            while (!bSend && ReadRetries < 3)
            {
                PinPadPort.Write(frame, 0, frame.Length);
                WriteLog("SendSale", "Sale Sent");
                ReadRetries++;
                var j = 0;
                Thread.Sleep(100);
                // Polls at 100 ms steps, up to 101 times, so each attempt waits about 10.2 s at
                // most, counting the initial sleep.
                while (PinPadPort.BytesToRead == 0 && j <= 100)
                {
                    j++;
                    Thread.Sleep(100);
                }
                WriteLog("SendSale", "Reading Buffer. Buffer size is " + PinPadPort.BytesToRead);
                if (PinPadPort.BytesToRead != 0)
                {
                    // Only the first byte is consumed; any bytes after it stay buffered for the
                    // response read below.
                    var header = (byte)PinPadPort.ReadByte();//ACK

                    if (header == 0x06)
                    {
                        WriteLog("SendSale", "Response is ACK");
                        valor = true;
                        bSend = true;
                    }
                    else
                    {
                        WriteLog("SendSale", "Response is NOT ACK. Byte value is " + StrToHex(Convert.ToString((char)header), 0));
                        valor = false;
                        bSend = false;
                    }
                }
            }

            if (!bSend)
            {
                RetCode = 99;
                TrxRespData = "";
                return false;
            }
            else
            {
                var i = 0;
                WriteLog("SendSale", "Wait for response to command");
                Thread.Sleep(100);
                // The wait for the actual reply is much longer: up to 601 polls of 100 ms, about
                // 60 s.
                while (valor && PinPadPort.BytesToRead == 0 && i <= 600)
                {
                    i++;
                    Thread.Sleep(100);
                }
                WriteLog("SendSale", "End Waiting Time. BytesToRead is  " + PinPadPort.BytesToRead + ". ReadRetries is " + i);
                if (valor && PinPadPort.BytesToRead != 0)
                {
                    var resp = "";
                    // Keeps reading while data keeps arriving within each 100 ms pause, so a reply
                    // split across reads is joined.
                    while (PinPadPort.BytesToRead != 0)
                    {
                        resp = resp + PinPadPort.ReadExisting();
                        Thread.Sleep(100);
                    }

                    WriteLog("SendSale", "Response received. Response size is " + resp.Length);
                    WriteLog("SendSale", "Hexa Response is: " + StrToHex(resp, 0));

                    var ack = ConvertHexStringToByteArray("06");
                    var confirmResponse = ConvertHexStringToByteArray("024D4E413031980005DA010001310336");

                    WriteLog("SendSale", "Sending Response");
                    Thread.Sleep(100);
                    // The reply is acknowledged with 0x06 before it is parsed, whatever it
                    // contains.
                    PinPadPort.Write(ack, 0, ack.Length);

                    // The result becomes a dashed hex string, three characters per byte, for
                    // example "02-1B-01-…". Offsets below count in those characters.
                    var cadenaTrama = StrToHex(resp, 0).Replace(" ", "-");
                    var iCadena = cadenaTrama.IndexOf("1B-01");
                    if (iCadena != -1)
                    {
                        // An offset of 12 skips four bytes past the start of "1B". For
                        // "1B-01-AA-BB-31", it takes "31", which ASCII-decodes to "1", giving
                        // RetCode 1. A non-digit there makes Convert.ToInt32 throw.
                        var resultadoTransaccion = cadenaTrama.Substring(iCadena + 12, 2);
                        RetCode = Convert.ToInt32(Encoding.ASCII.GetString(ConvertHexStringToByteArray(resultadoTransaccion)));
                    }
                    else
                    {
                        cadenaTrama = "No se ha recibido una respuesta.";
                        RetCode = 0;
                    }

                    // The extra confirmation frame is sent only for result code 1, after a 500 ms
                    // pause.
                    if (RetCode == 1)
                    {
                        Thread.Sleep(500);
                        PinPadPort.Write(confirmResponse, 0, confirmResponse.Length);
                    }
                    TrxRespData = cadenaTrama;
                    Thread.Sleep(1000);
                    WriteLog("SendSale", "Entire response to return is: " + TrxRespData);
                }
                else
                {
                    // RetCode 99 marks "no exchange completed", here and after three failed sends.
                    // It differs from 0, which means a reply arrived without the 1B 01 marker.
                    RetCode = 99;
                    TrxRespData = "";
                    valor = false;
                }
                return valor;
            }
        }

        private bool OpenCommPort()
        {
            // Fixed settings: 9600 baud, 8 data bits, no parity, one stop bit. Latin-1 encoding
            // keeps byte values 0–255 intact through string reads and writes.
            PinPadPort.PortName = "COM" + CommPort.ToString();
            PinPadPort.BaudRate = 9600;
            PinPadPort.Parity = Parity.None;
            PinPadPort.DataBits = 8;
            PinPadPort.StopBits = StopBits.One;
            PinPadPort.Encoding = Encoding.GetEncoding("ISO-8859-1");

            try
            {
                PinPadPort.Open();
            }
            catch
            {
                // Any open failure, such as a missing or busy port, just leaves the port closed.
                return false;
            }
            return true;
        }

        private String StrToHex(String Data, int way)
        {
            // Encodes with the port's encoding, so it reverses ReadExisting's decoding.
            // BitConverter gives "AA-BB", which becomes "AA BB".
            var dashedHex = BitConverter.ToString(PinPadPort.Encoding.GetBytes(Data));
            string EncodedData;
            if (way == 1)
                EncodedData = dashedHex.Replace("-", " ");
            else
                EncodedData = dashedHex.Replace("-", " ");

            return EncodedData;
        }

        public byte[] ConvertHexStringToByteArray(string hexString)
        {
            // Two hex digits per byte. An odd trailing digit is ignored, so "0A1" yields one byte,
            // 0x0A. Non-hex pairs throw a FormatException.
            var bytes = new byte[hexString.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                var byteValue = hexString.Substring(i * 2, 2);
                bytes[i] = byte.Parse(byteValue, NumberStyles.HexNumber, CultureInfo.CurrentCulture);
            }
            return bytes;
        }

        /// <summary>
        /// Función que crea el archivo txt de log de la aplicación 
        /// </summary>
        public void WriteLog(string sStep, string sMessage)
        {
            // A new log file is started each day. Each call opens the file in append mode and
            // closes it, so entries are flushed immediately.
            var fileName = "TOTEM_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            try
            {
                // The step name is padded to 20 characters so that messages line up in the log.
                var strLogText = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fffffff") + " : " + sStep.PadRight(20) + "-" + sMessage;
                using (var logStreamWriter = new StreamWriter(@"c:\passlinepos\logs\" + fileName, true))
                {
                    logStreamWriter.WriteLine(strLogText);
                }
            }
            catch (Exception ex)
            {
                // Only the message of a write failure is passed on; the original exception type
                // and stack trace are lost.
                throw new Exception(ex.Message);
            }
        }
    }
}
