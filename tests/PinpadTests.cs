/*
 * Runs UPT1000 against the Pinpad class over a socat serial pair and checks what SendSale returns
 * and which bytes the Pinpad received. The helper opens a Pinpad in a given reply mode, sends one
 * sale, and returns that Pinpad so its Received queue can still be read after disposal.
 */
using System.Threading.Tasks;
using UPT1000_VISANET_PE;
using Xunit;

public class PinpadTests
{
    const string Sale = "0256454E544131303030034A";

    static (bool, int, string) SendSale(int commPort, string result, string frame, out Pinpad pinpad)
    {
        var trxRespData = "";
        // Starts at -1, so a value that SendSale never sets is not mistaken for 0.
        var retCode = -1;
        using (pinpad = new Pinpad(commPort, result))
        {
            var upt1000 = new UPT1000 { CommPort = commPort };
            upt1000.PinpadOpen();
            var sent = upt1000.SendSale(frame, ref trxRespData, ref retCode);
            upt1000.PinpadClose();
            return (sent, retCode, trxRespData);
        }
    }

    [Fact]
    public void PinpadOpenAndCloseTheStandInsPortAndOpenFailsWithNoPort()
    {
        using (new Pinpad(11, "1"))
        {
            var upt1000 = new UPT1000 { CommPort = 11 };
            Assert.True(upt1000.PinpadOpen());
            Assert.True(upt1000.PinpadClose());
        }
        Assert.False(new UPT1000 { CommPort = 19 }.PinpadOpen());
    }

    [Fact]
    public void ApprovedSaleIsAckedAndConfirmed()
    {
        // The reply repeats the sale body, adds the tag 1B 01 00 01 with '1' (0x31), then ETX and
        // its LRC. An approval also makes the host send an ACK and one more frame.
        Assert.Equal((true, 1, "02-56-45-4E-54-41-31-30-30-30-1B-01-00-01-31-03-60"), SendSale(12, "1", Sale, out var pinpad));
        Assert.Equal(new[] { new UPT1000().ConvertHexStringToByteArray(Sale), new byte[] { 0x06 },
            new UPT1000().ConvertHexStringToByteArray("024D4E413031980005DA010001310336") }, pinpad.Received);
        Assert.Equal((true, 1, "02-56-45-4E-54-41-98-DA-1B-01-00-01-31-03-23"), SendSale(16, "1", "0256454E544198DA0309", out _));
    }

    [Fact]
    public void DeclinedSaleIsOnlyAcked()
    {
        Assert.Equal((true, 0, "02-56-45-4E-54-41-31-30-30-30-1B-01-00-01-30-03-61"), SendSale(13, "0", Sale, out var pinpad));
        Assert.Equal(new[] { new UPT1000().ConvertHexStringToByteArray(Sale), new byte[] { 0x06 } }, pinpad.Received);
    }

    [Fact(Timeout = 60000)]
    public async Task FrameNakedOrUnansweredThreeTimesGivesRetCode99()
    {
        // The last byte is 4B, not the 4A of the accepted Sale, so the LRC check fails and each of
        // the three tries gets a NAK.
        Assert.Equal((false, 99, ""), SendSale(14, "1", "0256454E544131303030034B", out var pinpad));
        Assert.Equal(3, pinpad.Received.Count);
        // Running the call as an awaited task keeps the test async, which xUnit needs to apply the
        // Timeout.
        Assert.Equal((false, 99, ""), await Task.Run(() => SendSale(17, "off", Sale, out pinpad)));
        Assert.Equal(3, pinpad.Received.Count);
    }

    [Fact]
    public void ResponseWithNoResultOrNoneAtAllSaysSo()
    {
        Assert.Equal((true, 0, "No se ha recibido una respuesta."), SendSale(15, "none", Sale, out _));
        Assert.Equal((false, 99, ""), SendSale(18, "ack", Sale, out _));
    }
}
