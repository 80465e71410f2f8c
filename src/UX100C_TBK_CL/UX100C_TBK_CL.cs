using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace UX100C_TBK_CL
{
    /// <summary>
    /// Drives a UX100 pinpad over one serial port. Every command goes out as STX, payload, ETX and
    /// a one-byte XOR checksum; the pinpad first answers with a single ACK byte and may then send a
    /// framed reply, which this class answers with ACK or NAK.
    /// </summary>
    public class UX100
    {
        /// <summary>
        /// API de Telecarga y Pagos Pinpad UX100 version 0.0
        /// 
        /// Version 0.2 Fecha 2019-05-22
        /// - Se Incorpora Control de Calculo CRC de respuesta 
        /// </summary>

        private const byte NUL = 0x00;
        private const byte SOH = 0x01;
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte ENQ = 0x05;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        /// <summary>
        /// Becomes the port name, e.g. 3 gives "COM3". It is only read when the port is opened, so
        /// set it before PinpadOpen.
        /// </summary>
        public int CommPort = 1;
        /// <summary>
        /// All commands share this one port and its buffers, so calls on one instance must not
        /// overlap.
        /// </summary>
        SerialPort PinPadPort = new SerialPort();

        /// <summary>
        /// This method open the port to proceed to check message communition to pinpad
        /// </summary>
        /// <returns>
        /// True if port could be opened
        /// False if port could not be opened
        /// </returns>
        public bool PinpadOpen()
        {
            write_log("PinPadOpen", "Open Com Port");
            // Opening is skipped when the port is already open, so repeated calls are harmless.
            if (!PinPadPort.IsOpen) {
                OpenCommPort();
            }

            // Success is judged by IsOpen, not by OpenCommPort's return value; both reflect the
            // same outcome.
            if (!PinPadPort.IsOpen) {
                write_log("PinPadOpen", "Can't open com port");
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// This method close comm port
        /// </summary>
        /// <returns>
        /// True if port could be closed
        /// False if port could not be closed
        /// </returns>
        public bool PinpadClose()
        {
            write_log("PinPadClose", "Closing Com Port");
            if(PinPadPort.IsOpen)
                PinPadPort.Close();

            if(PinPadPort.IsOpen)
            {
                write_log("PinPadClose", "Can't close Com Port");
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// This method sends test message to pinpad
        /// </summary>
        /// <returns>
        /// True if pinpad returns ACK message
        /// False if pinpap is not connected
        /// </returns>
        public bool PinPadPool(ref string TrxRespData,
                               ref int RetCode
                               )
        {
            // SendTest never assigns TrxRespData or RetCode, so the caller's values come back
            // unchanged. The result is true only when the pinpad ACKs the test frame.
            if (!SendTest(ref TrxRespData, ref RetCode))
                return false;
            else
               return true;
        }

        /// <summary>
        /// This method sends a sale transaction to pinpad
        /// </summary>
        /// <param name="iamount_">Sale Amount. Integer in $ only. Max size (9 digits)</param>
        /// <param name="scard_">Pan Card. Not sent to the pinpad.</param>
        /// <param name="iTicketNo">Ticket number. Max 6 digits</param>
        /// <param name="iTipAmount">Tip amount. Not sent to the pinpad.</param>
        /// <param name="scommercecode">Commerce Code. Not sent to the pinpad.</param>
        /// <param name="sCommerceName">Commerce Name. Not sent to the pinpad.</param>
        /// <param name="scuit">Commerce CUIT. Not sent to the pinpad.</param>
        /// <param name="TrxRespData">Returned transaction data as string</param>
        /// <param name="RetCode">Return Code. If 0 transaction approved. Else transaction rejected. 99 if no reply could be read</param>
        /// <returns>
        /// true: if pinpad received command correctly. You still need to verify RetCode
        ///       to be sure transaction was done.
        /// false: if pinpad didn't receive command. Communication issue.
        ///       You must check for communication issue and retry.
        /// </returns>

        public bool SendSale(int iamount_, 
                            string scard_, 
                            int iTicketNo, 
                            int iTipAmount,
                            string scommercecode,
                            string sCommerceName,
                            string scuit,
                            ref string TrxRespData,
                            ref int RetCode)
        {
            
            string sMessage;
            string sResponse;
            int ReadRetries = 0;
            byte ByteResponse;
            bool ACKResponse = false;
            char CRCChar;
            int Retries;
            bool SendingOK;

            /// Check for pending messages in buffer that were not read
            if (PinPadPort.BytesToRead != 0)
            {
                // Leftover bytes are read here only so they appear in the log; DiscardInBuffer
                // below would drop them anyway.
                write_log("SendSale", "Reading Pending data from PinPad");
                sMessage = PinPadPort.ReadExisting();
                write_log("SendSale", "Pending Data read from Pinpad: " + StrToHex(sMessage, 1));
                sMessage = "";
            }

            write_log("SendSale", "Sending Sale");

            // The amount is zero-padded to 9 digits and the ticket to 6 (1500 gives 000001500,
            // ticket 42 gives 000042). Larger values are not cut and make the field wider.
            sMessage = "0200" +
                       "|" + iamount_.ToString("000000000") +
                       "|" + iTicketNo.ToString("000000") +
                       "|" + "1" +
                       "|" + "0";

            CRCChar = Convert.ToChar(CalcCRC(sMessage, true));

            // The checksum covers the payload plus ETX, never STX.
            sMessage = Convert.ToChar(STX).ToString() + sMessage + Convert.ToChar(ETX).ToString() + CRCChar;

            // Clearing the input first keeps a stale byte from being read as this command's ACK.
            PinPadPort.DiscardInBuffer();
            PinPadPort.DiscardOutBuffer();

            write_log("SendSale", "Hexa Data to send is: " + StrToHex(sMessage, 1));


            Retries = 0;
            SendingOK = false;
            // The whole frame is written up to 3 times, and only a first byte equal to ACK ends
            // the loop. Each attempt waits about 10.2 s (100 ms, then up to 101 sleeps of 100 ms),
            // so a silent pinpad costs about 30 s.
            while (!(SendingOK) && Retries < 3)
            {
                /// After open port we request pinpad open protocol of communication
                PinPadPort.Write(sMessage);

                write_log("SendSale", "Sale Sent");

                /// Wait till receive response of function or TimeOut
                ReadRetries = 0;
                Thread.Sleep(100);
                while ((PinPadPort.BytesToRead == 0) && !(ReadRetries > 100))
                {
                    ReadRetries++;
                    Thread.Sleep(100);
                }
                write_log("SendSale", "Reading Buffer. Buffer size is " + PinPadPort.BytesToRead);


                // Only one byte is consumed. Anything that arrived with it stays in the buffer and
                // is picked up as part of the reply below.
                if (PinPadPort.BytesToRead != 0)
                {
                    ByteResponse = (byte)PinPadPort.ReadByte();

                    /// Check if ACK was received
                    if (ByteResponse == ACK)
                    {
                        write_log("SendSale", "Response is ACK");
                        ACKResponse = true;
                        SendingOK = true;
                    }
                    else
                    {
                        // Any byte other than ACK, NAK included, counts as a failed attempt and
                        // causes a resend of the same frame.
                        write_log("SendSale", "Response is NOT ACK. Byte value is " + StrToHex(Convert.ToString((char)ByteResponse), 0) );
                        ACKResponse = false;
                        SendingOK = false;
                        Retries++;
                    }
                }
                else
                    Retries++;

            }
            // check if send without timeout
            if (!(SendingOK))
            {
                // 99 is the local code for "no usable reply". A false return tells the caller the
                // command was never acknowledged.
                RetCode = 99;
                TrxRespData = "";
                return false;
            }

            // now waits for answner

            /// Wait till receive response of function or TimeOut
            ReadRetries = 0;
            write_log("SendSale", "Wait for response to command");
            Thread.Sleep(100);
            // ACKResponse is always true here, because reaching this point requires SendingOK. The
            // wait lasts up to about 60.2 s (100 ms plus 601 sleeps of 100 ms).
            while (ACKResponse && (PinPadPort.BytesToRead == 0) && !(ReadRetries > 600))
            {
                ReadRetries++;
                Thread.Sleep(100);
            }
            write_log("SendSale", "End Waiting Time. BytesToRead is  " + PinPadPort.BytesToRead + ". ReadRetries is " + ReadRetries);


            /// If a reply was received read the whole message 
            if (ACKResponse && (PinPadPort.BytesToRead != 0))
            {
                sResponse = "";
                // Reading stops at the first 100 ms gap with no new bytes. A reply that pauses
                // longer than that is split, and its tail stays in the buffer.
                while (PinPadPort.BytesToRead != 0)
                {
                    sResponse += PinPadPort.ReadExisting();
                    Thread.Sleep(100);
                }

                // The reply is expected as STX, payload, ETX, CRC. Substring(1, Length-3) keeps
                // only the payload, and Math.Max keeps the length from going negative for replies
                // shorter than 3 characters.
                write_log("SendSale", "Response received. Response size is " + sResponse.Length);
                write_log("SendSale", "Hexa Response is: " + StrToHex(sResponse, 0));

                //// Calculating CRC from received message to verify against the one character
                CRCChar = Convert.ToChar(CalcCRC(sResponse.Substring(1, Math.Max(sResponse.Length - 3, 0)), true));
                write_log("SendSale", "Calculated CRC is " + StrToHex(CRCChar.ToString(), 0));
                // The last character is taken as the received checksum. Substring(.., 1) yields
                // exactly one character, which Convert.ToChar(string) requires.
                if (CRCChar == Convert.ToChar(sResponse.Substring(sResponse.Length - 1, 1)))
                {
                    write_log("SendSale", "CRC is OK.");
                    sMessage = Convert.ToChar(ACK).ToString();
                }
                else
                {
                    write_log("SendSale", "CRC received is wrong. Expected: " + CRCChar + " Received: " + sResponse.Substring(sResponse.Length - 1, 1));
                    sMessage = Convert.ToChar(NAK).ToString();
                }

                write_log("SendSale", "Sending Response");
                // The pinpad is told ACK or NAK even when the reply will be treated as unusable.
                Thread.Sleep(100);
                PinPadPort.Write(sMessage);

                // The order matters. NAK and the length check must come before Substring(6, 2) can
                // throw. TryParse sets RetCode to 0 on failure, so without the 99 assignment an
                // unparsable code would read as approved. The code is taken from indexes 6 and 7
                // of the raw reply, with STX at index 0.
                if (sMessage[0] == NAK || sResponse.Length < 8 || !int.TryParse(sResponse.Substring(6, 2), out RetCode))
                    RetCode = 99;

                // Reply data is only passed back on code 0, with STX, ETX and the checksum
                // removed.
                if (RetCode == 0)
                    TrxRespData = sResponse.Substring(1, sResponse.Length - 3);
                else
                    TrxRespData = "";

                Thread.Sleep(1000);

                write_log("SendSale", "Entire response to return is: " + TrxRespData);
            }
            else
            {
                /// No reply within the wait period
                RetCode = 99;
                TrxRespData = "";
            }

            // The result reflects only the first ACK. A bad checksum or a rejected transaction
            // still returns true, with RetCode telling them apart.
            if (ACKResponse)
                return true;
            else
                return false;
        }

        /// <summary>
        /// This method does a pinpad settlement
        /// </summary>
        /// <param name="TrxRespData">Returned transaction data as string</param>
        /// <param name="RetCode">Return Code. If 0 settlement is correct. Else settlement incorrect. 99 if no reply could be read</param>
        /// <returns>
        /// true: if pinpad received command correctly. You still need to verify RetCode
        ///       to be sure transaction was done.
        /// false: if pinpad didn't receive command. Communication issue.
        ///       You must check for communication issue and retry.
        /// </returns>
        public bool Settlement(ref string TrxRespData,
                                ref int RetCode)
        {
            string sMessage;
            string sResponse;
            int ReadRetries = 0;
            byte ByteResponse;
            bool ACKResponse = false;
            char CRCChar;

            write_log("Settlement", "Executing Settlement");

            // 0500|1
            sMessage = "0500" +
                        "|" + "1";

            CRCChar = Convert.ToChar(CalcCRC(sMessage, true));

            sMessage = Convert.ToChar(STX).ToString() + sMessage + Convert.ToChar(ETX).ToString() + CRCChar;

            PinPadPort.DiscardInBuffer();
            PinPadPort.DiscardOutBuffer();

            write_log("Settlement", "Sending Command");
            write_log("Settlement", "Hexa Data to send is: " + StrToHex(sMessage, 1));

            /// After open port we request pinpad open protocol of communication
            PinPadPort.Write(sMessage);

            /// Wait till receive response of function or TimeOut
            ReadRetries = 0;
            Thread.Sleep(100);
            while ((PinPadPort.BytesToRead == 0) && !(ReadRetries > 100))
            {
                ReadRetries++;
                Thread.Sleep(100);
            }
            write_log("Settlement", "Reading Buffer. Buffer size is " + PinPadPort.BytesToRead);


            // If nothing arrives, ACKResponse stays false and the method returns false after the
            // reply wait.
            if (PinPadPort.BytesToRead != 0)
            {
                ByteResponse = (byte)PinPadPort.ReadByte();

                /// Check if ACK was received
                if (ByteResponse == ACK)
                {
                    write_log("Settlement", "Response is ACK");
                    ACKResponse = true;
                }
                else
                {
                    write_log("Settlement", "Response is NOT ACK. Byte value is " + Convert.ToChar(ByteResponse));
                    ACKResponse = false;
                }
            }

            /// Wait till receive response of function or TimeOut
            ReadRetries = 0;
            write_log("Settlement", "Wait for response to command");
            Thread.Sleep(100);
            // This wait runs even when no ACK came, so an unacknowledged settlement still takes up
            // to about 60 s before returning.
            while (PinPadPort.BytesToRead == 0  && !(ReadRetries > 600))
            {
                ReadRetries++;
                Thread.Sleep(100);
            }
            write_log("Settlement", "End Waiting Time. BytesToRead is  " + PinPadPort.BytesToRead + ". ReadRetries is " + ReadRetries);


            /// If a reply was received read the whole message 
            if (ACKResponse && (PinPadPort.BytesToRead != 0))
            {
                sResponse = "";
                while (PinPadPort.BytesToRead != 0)
                {
                    sResponse += PinPadPort.ReadExisting();
                    Thread.Sleep(100);
                }

                write_log("Settlement", "Response received. Response size is " + sResponse.Length);
                write_log("Settlement", "Hexa Response is: " + StrToHex(sResponse, 0));

                //// Calculating CRC from received message to verify against the one character
                CRCChar = Convert.ToChar(CalcCRC(sResponse.Substring(1, Math.Max(sResponse.Length - 3, 0)), true));
                write_log("Settlement", "Calculated CRC is " + StrToHex(CRCChar.ToString(), 0));
                if (CRCChar == Convert.ToChar(sResponse.Substring(sResponse.Length - 1, 1)))
                {
                    write_log("Settlement", "CRC is OK.");
                    sMessage = Convert.ToChar(ACK).ToString();
                }
                else
                {
                    write_log("Settlement", "CRC received is wrong. Expected: " + CRCChar + " Received: " + sResponse.Substring(sResponse.Length - 1, 1));
                    sMessage = Convert.ToChar(NAK).ToString();
                }

                write_log("Settlement", "Sending Response");
                Thread.Sleep(100);
                PinPadPort.Write(sMessage);

                // Same rule as in SendSale: NAK and the length check come first, and a failed
                // TryParse would otherwise leave 0, which means success.
                if (sMessage[0] == NAK || sResponse.Length < 8 || !int.TryParse(sResponse.Substring(6, 2), out RetCode))
                    RetCode = 99;
                if (RetCode == 0) TrxRespData = sResponse.Substring(1, sResponse.Length - 3);
                else TrxRespData = "";

                write_log("Settlement", "Entire response to return is: " + TrxRespData);
            }
            else
            {
                /// No ACK, or no reply within the wait period
                RetCode = 99;
                TrxRespData = "";
            }

            if (ACKResponse)
                return true;
            else
                return false;
        }

        /// <summary>
        /// This method request acquirer's cards avaialbe on pinpad
        /// </summary>
        /// <param name="iCardNo">Acquirer code</param>
        /// <param name="TrxRespData">Data returned by pinpad</param>
        /// <param name="RetCode">Return Code returned by pinpad. 99 if no reply could be read</param>
        /// <returns>
        /// true: if pinpad received command correctly. You still need to verify RetCode
        ///       to be sure transaction was done.
        /// false: if pinpad didn't receive command. Communication issue.
        ///       You must check for communication issue and retry.
        /// </returns>
        public bool GetCards(int iCardNo,
                             ref string TrxRespData,
                             ref int RetCode)
        {
            string sMessage;
            string sResponse;
            int ReadRetries = 0;
            byte ByteResponse;
            bool ACKResponse = false;
            char CRCChar;

            write_log("GetCards", "Executing GetCards");

            sMessage = "TAR";
            // For 0 to 9999 this is always 4 characters, e.g. 7 gives "0007". Negative or larger
            // numbers make it longer and change the length field.
            string iLenMessage = iCardNo.ToString("0000");
            // The length is sent as its two low bytes in BitConverter order, which is low byte
            // first on little-endian machines, so 4 becomes 0x04 0x00.
            byte[] iLenArray = BitConverter.GetBytes(iLenMessage.Length);
            for (int i = 0; i < 2; i++)
            {
                sMessage += Convert.ToChar(iLenArray[i]);
            }
            sMessage += iLenMessage;

            CRCChar = Convert.ToChar(CalcCRC(sMessage, true));

            sMessage = Convert.ToChar(STX).ToString() + sMessage + Convert.ToChar(ETX).ToString() + CRCChar;

            PinPadPort.DiscardInBuffer();
            PinPadPort.DiscardOutBuffer();

            write_log("GetCards", "Sending Command");
            /// After open port we request pinpad open protocol of communication
            PinPadPort.Write(sMessage);

            /// Wait till receive response of function or TimeOut
            ReadRetries = 0;
            // There is no initial 100 ms sleep here, so the ACK wait is about 10.1 s and the reply
            // wait about 60.1 s.
            while ((PinPadPort.BytesToRead == 0) && !(ReadRetries > 100))
            {
                ReadRetries++;
                Thread.Sleep(100);
            }
            write_log("GetCards", "Reading Buffer. Buffer size is " + PinPadPort.BytesToRead);


            if (PinPadPort.BytesToRead != 0)
            {
                ByteResponse = (byte)PinPadPort.ReadByte();

                /// Check if ACK was received
                if (ByteResponse == ACK)
                {
                    write_log("GetCards", "Response is ACK");
                    ACKResponse = true;
                }
                else
                {
                    write_log("GetCards", "Response is NOT ACK. Byte value is " + Convert.ToChar(ByteResponse));
                    ACKResponse = false;
                }
            }

            /// Wait till receive response of function or TimeOut
            ReadRetries = 0;
            write_log("GetCards", "Wait for response to command");
            while (PinPadPort.BytesToRead == 0 && !(ReadRetries > 600))
            {
                ReadRetries++;
                Thread.Sleep(100);
            }
            write_log("GetCards", "End Waiting Time. BytesToRead is  " + PinPadPort.BytesToRead + ". ReadRetries is " + ReadRetries);


            /// If a reply was received read the whole message 
            if (ACKResponse && (PinPadPort.BytesToRead != 0))
            {
                sResponse = "";
                while (PinPadPort.BytesToRead != 0)
                {
                    sResponse += PinPadPort.ReadExisting();
                    Thread.Sleep(100);
                }

                write_log("GetCards", "Response received. Response size is " + sResponse.Length);
                write_log("GetCards", "Hexa Response is: " + StrToHex(sResponse, 0));

                //// Calculating CRC from received message to verify against the one character
                CRCChar = Convert.ToChar(CalcCRC(sResponse.Substring(1, Math.Max(sResponse.Length - 3, 0)), true));
                write_log("GetCards", "Calculated CRC is " + StrToHex(CRCChar.ToString(), 0));
                if (CRCChar == Convert.ToChar(sResponse.Substring(sResponse.Length - 1, 1)))
                {
                    write_log("GetCards", "CRC is OK.");
                    sMessage = Convert.ToChar(ACK).ToString();
                }
                else
                {
                    write_log("GetCards", "CRC received is wrong. Expected: " + CRCChar + " Received: " + sResponse.Substring(sResponse.Length - 1, 1));
                    sMessage = Convert.ToChar(NAK).ToString();
                }

                write_log("GetCards", "Sending Response");
                PinPadPort.Write(sMessage);
                TrxRespData = "";
                // This reply layout differs from the sale reply. The code is read from indexes 4
                // to 6, and the data runs from index 9 up to the last two characters (ETX and
                // checksum). With the minimum length of 11, the data is empty.
                if (sMessage[0] == NAK || sResponse.Length < 11 || !int.TryParse(sResponse.Substring(4, 3), out RetCode))
                    RetCode = 99;
                else
                    TrxRespData = sResponse.Substring(9,sResponse.Length-11);
                write_log("GetCards", "Entire response to return is: " + TrxRespData);
            }
            else
            {
                /// No ACK, or no reply within the wait period
                RetCode = 99;
                TrxRespData = "";
            }

            if (ACKResponse)
                return true;
            else
                return false;
        }

        /// <summary>
        /// This method runs latest settlement for a specific card
        /// </summary>
        /// <param name="iCardNo">Card number</param>
        /// <param name="TrxRespData">Transaction data</param>
        /// <param name="RetCode">Return code. 99 if no reply could be read</param>
        /// <returns>
        /// true: if pinpad received command correctly. You still need to verify RetCode
        ///       to be sure transaction was done.
        /// false: if pinpad didn't receive command. Communication issue.
        ///       You must check for communication issue and retry.
        /// </returns>
        public bool LastSettle(int iCardNo,
                             ref string TrxRespData,
                             ref int RetCode)
        {
            string sMessage;
            string sResponse;
            int ReadRetries = 0;
            byte ByteResponse;
            bool ACKResponse = false;
            char CRCChar;

            write_log("LastSettle", "Executing GetCards");

            // Same frame as GetCards, with a different three-letter command and the same 4-digit
            // field and 2-byte length.
            sMessage = "ULC";
            string iLenMessage = iCardNo.ToString("0000");
            byte[] iLenArray = BitConverter.GetBytes(iLenMessage.Length);
            for (int i = 0; i < 2; i++)
            {
                sMessage += Convert.ToChar(iLenArray[i]);
            }
            sMessage += iLenMessage;

            CRCChar = Convert.ToChar(CalcCRC(sMessage, true));

            sMessage = Convert.ToChar(STX).ToString() + sMessage + Convert.ToChar(ETX).ToString() + CRCChar;

            PinPadPort.DiscardInBuffer();
            PinPadPort.DiscardOutBuffer();

            write_log("LastSettle", "Sending Command");
            /// After open port we request pinpad open protocol of communication
            PinPadPort.Write(sMessage);

            /// Wait till receive response of function or TimeOut
            ReadRetries = 0;
            while ((PinPadPort.BytesToRead == 0) && !(ReadRetries > 100))
            {
                ReadRetries++;
                Thread.Sleep(100);
            }
            write_log("LastSettle", "Reading Buffer. Buffer size is " + PinPadPort.BytesToRead);


            if (PinPadPort.BytesToRead != 0)
            {
                ByteResponse = (byte)PinPadPort.ReadByte();

                /// Check if ACK was received
                if (ByteResponse == ACK)
                {
                    write_log("LastSettle", "Response is ACK");
                    ACKResponse = true;
                }
                else
                {
                    write_log("LastSettle", "Response is NOT ACK. Byte value is " + Convert.ToChar(ByteResponse));
                    ACKResponse = false;
                }
            }

            /// Wait till receive response of function or TimeOut
            ReadRetries = 0;
            write_log("LastSettle", "Wait for response to command");
            while (PinPadPort.BytesToRead == 0 && !(ReadRetries > 600))
            {
                ReadRetries++;
                Thread.Sleep(100);
            }
            write_log("LastSettle", "End Waiting Time. BytesToRead is  " + PinPadPort.BytesToRead + ". ReadRetries is " + ReadRetries);


            /// If a reply was received read the whole message 
            if (ACKResponse && (PinPadPort.BytesToRead != 0))
            {
                sResponse = "";
                while (PinPadPort.BytesToRead != 0)
                {
                    sResponse += PinPadPort.ReadExisting();
                    Thread.Sleep(100);
                }

                write_log("LastSettle", "Response received. Response size is " + sResponse.Length);
                write_log("LastSettle", "Hexa Response is: " + StrToHex(sResponse, 0));

                //// Calculating CRC from received message to verify against the one character
                CRCChar = Convert.ToChar(CalcCRC(sResponse.Substring(1, Math.Max(sResponse.Length - 3, 0)), true));
                write_log("LastSettle", "Calculated CRC is " + StrToHex(CRCChar.ToString(), 0));
                if (CRCChar == Convert.ToChar(sResponse.Substring(sResponse.Length - 1, 1)))
                {
                    write_log("LastSettle", "CRC is OK.");
                    sMessage = Convert.ToChar(ACK).ToString();
                }
                else
                {
                    write_log("LastSettle", "CRC received is wrong. Expected: " + CRCChar + " Received: " + sResponse.Substring(sResponse.Length - 1, 1));
                    sMessage = Convert.ToChar(NAK).ToString();
                }

                write_log("LastSettle", "Sending Response");
                PinPadPort.Write(sMessage);
                TrxRespData = "";
                if (sMessage[0] == NAK || sResponse.Length < 11 || !int.TryParse(sResponse.Substring(4, 3), out RetCode))
                    RetCode = 99;
                else
                    TrxRespData = sResponse.Substring(9, sResponse.Length - 11);
                write_log("LastSettle", "Entire response to return is: " + TrxRespData);
            }
            else
            {
                /// No ACK, or no reply within the wait period
                RetCode = 99;
                TrxRespData = "";
            }

            if (ACKResponse)
                return true;
            else
                return false;
        }

        /// <summary>
        /// This method and configures opens comm port to communicate to pinpad
        /// </summary>
        /// <returns>
        /// true if port could be opened
        /// false if port could not be opened
        /// </returns>
        bool OpenCommPort()
        {
            // Settings must be in place before Open: 9600 baud, 8 data bits, no parity, 1 stop
            // bit.
            PinPadPort.PortName = "COM" + CommPort;
            PinPadPort.BaudRate = 9600; 
            PinPadPort.Parity = System.IO.Ports.Parity.None;
            PinPadPort.DataBits = 8;
            PinPadPort.StopBits = StopBits.One;

            try
            {
                PinPadPort.Open();
            }
            catch (Exception)
            {
                // A missing or busy port ends up here, and the exception is dropped. The caller
                // only sees false, or a port that is still closed.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends the 0100 frame and only checks for a leading ACK. No framed reply is read or
        /// answered here.
        /// </summary>
        bool SendTest(ref string TrxRespData,
                        ref int RetCode)
        {
            string sMessage;
            int ReadRetries;
            byte ByteResponse;
            bool ACKResponse = false;
            char CRCChar;

            write_log("SendTest", "Sending 0100");

            sMessage = "0100";

            CRCChar = Convert.ToChar(CalcCRC(sMessage,true));

            sMessage = Convert.ToChar(STX).ToString() + sMessage + Convert.ToChar(ETX).ToString() + CRCChar;

            PinPadPort.DiscardInBuffer();
            PinPadPort.DiscardOutBuffer();
           
            /// After open port we request pinpad open protocol of communication
            PinPadPort.Write(sMessage);
            write_log("SendTest", "0100 Sent");


            /// Wait till receive response of function or TimeOut
            ReadRetries = 0;
            Thread.Sleep(100);
            while ( (PinPadPort.BytesToRead == 0) && !(ReadRetries > 100))
            {
                ReadRetries++;
                Thread.Sleep(100);
            }
            write_log("SendTest", "Reading Buffer. Buffer size is " + PinPadPort.BytesToRead);


            if (PinPadPort.BytesToRead != 0)
            {
                ByteResponse = (byte)PinPadPort.ReadByte();

                /// Check if ACK was received
                if (ByteResponse == ACK)
                {
                    write_log("SendTest", "Response is ACK");
                    ACKResponse = true;
                }
                else
                {
                    write_log("SendTest", "Response is NOT ACK. Byte value is " + Convert.ToChar(ByteResponse));
                    ACKResponse = false;
                }
            }

            // To be sure UX100 is waiting for ACK
            Thread.Sleep(100);

            if (ACKResponse)
                return true;
            else
                return false;
        }



        /// <summary>
        /// A way of 1 marks data sent to the pinpad and anything else data received from it, e.g.
        /// STX becomes "--&gt; 02".
        /// </summary>
        string StrToHex(string Data, int way)
        {
            string result;

            byte[] Ascii = System.Text.Encoding.Default.GetBytes(Data);

            String hex = System.BitConverter.ToString(Ascii);
            if(way==1)
                result = "--> " + hex.Replace("-", " ");
            else
                result = "<-- " + hex.Replace("-", " ");

            return result;
        }

        /// <summary>
        /// XOR of all bytes of the message, then of ETX when IncETX is set. For "0100":
        /// 0x30^0x31^0x30^0x30 gives 0x01, and ^0x03 gives 0x02.
        /// </summary>
        byte CalcCRC( String Message, Boolean IncETX)
        {
            Byte[] ByteArray;

            // UTF-16 is used, so each ASCII character adds a 0x00 high byte. That byte leaves the
            // XOR unchanged, so the result matches a plain byte-wise XOR.
            ByteArray = System.Text.Encoding.Unicode.GetBytes(Message);
            
            byte cCRC = 0x00;
            // All payload characters built by this class are below 0x80, so the checksum stays
            // below 0x80 and survives SerialPort's default ASCII encoding when written as a char.
            for (int i = 0; i <= ByteArray.GetUpperBound(0); i++)
            {
                cCRC ^= ByteArray[i];
            }

            if (IncETX)
                cCRC ^= ETX;

            return cCRC;
        }

        public void write_log(string sStep, string sMessage)
        {
            // One file per calendar day, named after the current date.
            string m_NomArch = "UX100C_" + DateTime.Now.ToString("yyyyMMdd") + ".log";

            string m_Linea;

            // Every logging error is swallowed, so a missing folder or a locked file never
            // interrupts a pinpad command.
            try
            {
                m_Linea = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fffffff") + " : " + sStep.PadRight(20) + "-" + sMessage;

                // Append mode creates the file on the first write of the day and adds to it
                // afterwards. The file is reopened for every line.
                using (StreamWriter outputFile = new StreamWriter(@"c:\ralravel\logs\pinpad\" + m_NomArch, true)) // Si no existe lo crea, si existe continua alfinal.
                {
                    outputFile.WriteLine(m_Linea);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
