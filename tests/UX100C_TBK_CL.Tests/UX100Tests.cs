using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UX100C_TBK_CL;
using UX100Sim;
using Xunit;

namespace UX100C_TBK_CL.Tests
{
    /// The stand-in pinpad on COM41, started once for the job tests
    public class PinpadFixture : IDisposable
    {
        public readonly Pinpad Pinpad = new Pinpad(41);

        /// <summary>
        /// Serve blocks until Dispose, so it gets its own background thread; a background thread
        /// also cannot keep the test process alive.
        /// </summary>
        public PinpadFixture() => new Thread(Pinpad.Serve) { IsBackground = true }.Start();

        public void Dispose() => Pinpad.Dispose();
    }

    /// The tests share serial ports and the day's log, so they run one at a time
    [CollectionDefinition("Serial ports")]
    public class SerialPorts : ICollectionFixture<PinpadFixture> { }

    [Collection("Serial ports")]
    public class JobTests
    {
        /// <summary>
        /// Filled in by the library through ref on each call; the starting values only matter where
        /// a test asserts before overwriting them.
        /// </summary>
        string TrxRespData = "";
        int RetCode = -1;

        static UX100 Open()
        {
            var pinpad = new UX100 { CommPort = 41 };
            Assert.True(pinpad.PinpadOpen());
            return pinpad;
        }

        [Fact]
        public void PollThenClose()
        {
            var pinpad = Open();
            Assert.True(pinpad.PinPadPool(ref TrxRespData, ref RetCode));
            Assert.True(pinpad.PinpadClose());
        }

        [Fact]
        public void SaleApprovedAndDeclined()
        {
            var pinpad = Open();
            // The reply echoes the request's zero-padded fields: 1500 becomes 000001500 and ticket
            // 123 becomes 000123, followed by an operation number that depends on earlier sales.
            Assert.True(pinpad.SendSale(1500, "", 123, 0, "", "", "", ref TrxRespData, ref RetCode));
            Assert.Equal(0, RetCode);
            Assert.StartsWith("0210|00|000001500|000123|", TrxRespData);

            Assert.True(pinpad.SendSale(0, "", 124, 0, "", "", "", ref TrxRespData, ref RetCode));
            Assert.NotEqual(0, RetCode);
            Assert.Equal("", TrxRespData);
            pinpad.PinpadClose();
        }

        [Fact]
        public void SettlementCountsSalesAndLastSettleGivesIt()
        {
            var pinpad = Open();
            pinpad.Settlement(ref TrxRespData, ref RetCode);
            pinpad.SendSale(1000, "", 1, 0, "", "", "", ref TrxRespData, ref RetCode);
            pinpad.SendSale(2500, "", 2, 0, "", "", "", ref TrxRespData, ref RetCode);
            Assert.True(pinpad.Settlement(ref TrxRespData, ref RetCode));
            Assert.Equal(0, RetCode);
            Assert.Equal("0510|00|002|000000003500", TrxRespData);

            Assert.True(pinpad.LastSettle(2, ref TrxRespData, ref RetCode));
            Assert.Equal(0, RetCode);
            Assert.Equal("002|000000003500", TrxRespData);
            pinpad.PinpadClose();
        }

        /// GetCards hands back exactly the data that the pinpad sent, without its ETX
        [Fact]
        public void GetCardsOfAnAcquirer()
        {
            var pinpad = Open();
            Assert.True(pinpad.GetCards(2, ref TrxRespData, ref RetCode));
            Assert.Equal(0, RetCode);
            Assert.Equal("0004 MAESTRO|0005 REDCOMPRA", TrxRespData);
            pinpad.PinpadClose();
        }
    }

    [Collection("Serial ports")]
    public class ErrorTests
    {
        string TrxRespData = "";
        int RetCode = -1;

        [Fact]
        public void OpenWithNoPinpadFailsAndLogsIt()
        {
            Assert.False(new UX100 { CommPort = 49 }.PinpadOpen());
            // Reads the last line of the log named for today's date.
            string log = @"c:\ralravel\logs\pinpad\UX100C_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            Assert.EndsWith("-Can't open com port", File.ReadAllLines(log)[^1]);
        }

        [Fact]
        public async Task SaleToAPinpadThatAnswersNakTriesThreeTimes()
        {
            using var line = new Pinpad(42);
            // A frame that never comes makes ReadFrame throw after 30 seconds, failing the task
            // instead of leaving it blocked.
            line.Port.ReadTimeout = 30000;
            var pinpad = new UX100 { CommPort = 42 };
            pinpad.PinpadOpen();
            var frames = Task.Run(() =>
            {
                // The library must send the same sale frame three times, receiving a NAK after
                // each, before it gives up with RetCode 99.
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal("0200|000000700|000005|1|0", line.ReadFrame());
                    line.Port.Write(new[] { Pinpad.NAK }, 0, 1);
                }
            });
            Assert.False(pinpad.SendSale(700, "", 5, 0, "", "", "", ref TrxRespData, ref RetCode));
            Assert.Equal(99, RetCode);
            await frames;
            pinpad.PinpadClose();
        }

        /// A pinpad that takes the sale but never replies leaves no approval behind
        [Fact]
        public async Task SaleWithNoReplyGivesRetCode99()
        {
            using var line = new Pinpad(44);
            var pinpad = new UX100 { CommPort = 44 };
            pinpad.PinpadOpen();
            var frames = Task.Run(() =>
            {
                line.ReadFrame();
                line.Port.Write(new[] { Pinpad.ACK }, 0, 1);
            });
            // Set to 0 first so that the asserted 99 can only come from this call.
            RetCode = 0;
            Assert.True(pinpad.SendSale(900, "", 7, 0, "", "", "", ref TrxRespData, ref RetCode));
            Assert.Equal(99, RetCode);
            await frames;
            pinpad.PinpadClose();
        }

        /// The library answers a reply with ACK when its LRC is right, NAK when it is wrong;
        /// a reply that is wrong, cut short or unreadable gives RetCode 99 and no data
        [Fact]
        public async Task RepliesAreCheckedBeforeTheyAreRead()
        {
            using var line = new Pinpad(43);
            line.Port.ReadTimeout = 30000;
            var pinpad = new UX100 { CommPort = 43 };
            pinpad.PinpadOpen();
            // The cards reply carries its data length as two little-endian bytes, 4 and 0, before
            // the four data characters.
            string sale = "0210|00|000000800|000006|000001", cards = "TAR000" + (char)4 + (char)0 + "0001";
            byte[] saleWrongLrc = Pinpad.Frame(sale), cardsWrongLrc = Pinpad.Frame(cards);
            // Flipping the low bit of the last byte, the LRC, breaks the checksum and leaves the
            // body intact.
            saleWrongLrc[^1] ^= 0x01;
            cardsWrongLrc[^1] ^= 0x01;
            // Each case gives the reply to send, the byte the library must answer it with, and the
            // RetCode and data it must return: a lone STX, a body too short, or a non-numeric
            // status or length all count.
            var replies = new (bool Sale, byte[] Reply, byte Answer, int RetCode, string Data)[]
            {
                (true, Pinpad.Frame(sale), Pinpad.ACK, 0, sale),
                (true, saleWrongLrc, Pinpad.NAK, 99, ""),
                (true, new[] { Pinpad.STX }, Pinpad.NAK, 99, ""),
                (true, Pinpad.Frame("0210"), Pinpad.ACK, 99, ""),
                (true, Pinpad.Frame("0210|OK|000000800"), Pinpad.ACK, 99, ""),
                (false, cardsWrongLrc, Pinpad.NAK, 99, ""),
                (false, Pinpad.Frame("TAR"), Pinpad.ACK, 99, ""),
                (false, Pinpad.Frame("TARabc" + (char)0 + (char)0), Pinpad.ACK, 99, ""),
            };
            foreach (var r in replies)
            {
                var answer = Task.Run(() =>
                {
                    line.ReadFrame();
                    line.Port.Write(new[] { Pinpad.ACK }, 0, 1);
                    line.Port.Write(r.Reply, 0, r.Reply.Length);
                    // Returns the library's ACK or NAK to the reply, so the test can compare it.
                    return line.Port.ReadByte();
                });
                RetCode = 0;
                Assert.True(r.Sale ? pinpad.SendSale(800, "", 6, 0, "", "", "", ref TrxRespData, ref RetCode)
                                   : pinpad.GetCards(1, ref TrxRespData, ref RetCode));
                Assert.Equal(r.Answer, await answer);
                Assert.Equal((r.RetCode, r.Data), (RetCode, TrxRespData));
            }
            pinpad.PinpadClose();
        }
    }
}
