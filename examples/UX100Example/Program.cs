// UX100Example: opens the pinpad's port, makes one call and prints what it gave.
// dotnet run --project examples/UX100Example -- <port> poll | sale <amount> <ticket> | settle | cards <acquirer> | last <card>
using System;
using UX100C_TBK_CL;

// args[0] is the n of COM<n>. A missing or non-numeric argument throws before any port is opened.
var pinpad = new UX100 { CommPort = int.Parse(args[0]) };
if (!pinpad.PinpadOpen())
{
    Console.WriteLine("Can't open COM" + pinpad.CommPort);
    return 1;
}

string TrxRespData = "";
int RetCode = 0;
// args[2] and args[3] are parsed only by the calls that take them, so poll and settle need just
// two arguments.
bool result = args[1] switch
{
    "poll" => pinpad.PinPadPool(ref TrxRespData, ref RetCode),
    "sale" => pinpad.SendSale(int.Parse(args[2]), "", int.Parse(args[3]), 0, "", "", "", ref TrxRespData, ref RetCode),
    "settle" => pinpad.Settlement(ref TrxRespData, ref RetCode),
    "cards" => pinpad.GetCards(int.Parse(args[2]), ref TrxRespData, ref RetCode),
    "last" => pinpad.LastSettle(int.Parse(args[2]), ref TrxRespData, ref RetCode),
    _ => throw new ArgumentException("unknown call " + args[1])
};
Console.WriteLine("Result: " + result + ", RetCode: " + RetCode + ", TrxRespData: " + TrxRespData);
pinpad.PinpadClose();
return 0;
