// UX100Sim: a plain stand-in for the UX100 card pinpad, a device that is not rebuilt here.
// It starts socat, a pty pair whose one end is the link COM<n> in the working folder (what UX100C_TBK_CL
// opens on Linux), holds the other end and answers the frames that the library sends: STX body ETX LRC,
// LRC being the XOR of the body's bytes and ETX. Each reply is computed from the request and its own state.
using System.Diagnostics;
using System.IO.Ports;
using System.Text;

using var pinpad = new UX100Sim.Pinpad(int.Parse(args[0]));
AppDomain.CurrentDomain.ProcessExit += (_, _) => pinpad.Dispose();
Console.WriteLine("UX100 stand-in on COM" + args[0] + ". Ctrl+C stops it.");
pinpad.Serve();

namespace UX100Sim
{
    public class Pinpad : IDisposable
    {
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;
        public readonly SerialPort Port;
        readonly Process Socat;
        bool Stopped;

        /// Card code -> (acquirer code, card name)
        static readonly Dictionary<int, (int Acquirer, string Name)> Cards = new()
        {
            [1] = (1, "VISA"), [2] = (1, "MASTERCARD"), [3] = (1, "AMEX"), [4] = (2, "MAESTRO"), [5] = (2, "REDCOMPRA")
        };
        int Operation;
        long SalesCount, SalesTotal;
        string LastSettlement;

        public Pinpad(int commPort)
        {
            string link = "COM" + commPort, own = link + ".pinpad";
            File.Delete(link);
            File.Delete(own);
            Socat = Process.Start("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0,link={own}");
            while (!File.Exists(link) || !File.Exists(own))
                Thread.Sleep(50);
            Port = new SerialPort(own, 9600);
            Port.Open();
        }

        /// Answers frames until it is stopped
        public void Serve()
        {
            try
            {
                while (true)
                {
                    string body = ReadFrame();
                    Port.Write(new[] { body == null ? NAK : ACK }, 0, 1);
                    string reply = body == null ? null : Reply(body);
                    if (reply != null)
                    {
                        byte[] frame = Frame(reply);
                        Port.Write(frame, 0, frame.Length);
                    }
                }
            }
            catch (Exception) when (Stopped)
            {
            }
        }

        /// Reads one frame, passing over what comes before its STX (the library's ACK or NAK to a reply).
        /// Returns its body, or null when its LRC is wrong.
        public string ReadFrame()
        {
            while (Port.ReadByte() != STX) { }
            var body = new StringBuilder();
            for (int b; (b = Port.ReadByte()) != ETX; )
                body.Append((char)b);
            return Port.ReadByte() == Lrc(body.ToString()) ? body.ToString() : null;
        }

        public static byte[] Frame(string body) =>
            Encoding.Latin1.GetBytes((char)STX + body + (char)ETX + (char)Lrc(body));

        static byte Lrc(string body)
        {
            byte lrc = ETX;
            foreach (char c in body)
                lrc ^= (byte)c;
            return lrc;
        }

        string Reply(string body)
        {
            string[] fields = body.Split('|');
            switch (fields[0])
            {
                case "0100":
                    return null;
                case "0200":
                    long amount = long.Parse(fields[1]);
                    if (amount == 0)
                        return "0210|01|" + fields[1] + "|" + fields[2];
                    SalesCount++;
                    SalesTotal += amount;
                    return "0210|00|" + fields[1] + "|" + fields[2] + "|" + (++Operation).ToString("000000");
                case "0500":
                    LastSettlement = SalesCount.ToString("000") + "|" + SalesTotal.ToString("000000000000");
                    SalesCount = SalesTotal = 0;
                    return "0510|00|" + LastSettlement;
            }
            /// TAR or ULC + 2-byte little-endian length + code
            string command = body.Substring(0, 3);
            int code = int.Parse(body.Substring(5, body[3] + body[4] * 256));
            string data = command == "TAR"
                ? string.Join("|", Cards.Where(c => c.Value.Acquirer == code).Select(c => c.Key.ToString("0000") + " " + c.Value.Name))
                : Cards.ContainsKey(code) ? LastSettlement : null;
            if (string.IsNullOrEmpty(data))
                return command + "001" + (char)0 + (char)0;
            return command + "000" + (char)(data.Length % 256) + (char)(data.Length / 256) + data;
        }

        public void Dispose()
        {
            Stopped = true;
            Socat.Kill();
            Port.Close();
        }
    }
}
