using System;
using System.IO.Ports;


namespace Serial
{
    /// <summary>
    /// Wraps one shared static serial port, builds outgoing '#' packets and parses incoming ones in
    /// the DataReceived handler. All receive state is static, so every instance shares it.
    /// </summary>
    public class SerialCom
    {
        // SerialPort-Objekt, über welches die Kommunikation stattfindet
        public static SerialPort serialPort1;

        // gibt an, ob die Schnittstelle schon geöffnet ist
        public bool isOpen;

        // beinhaltet aktuellen empfangenen Befehl
        private static String command;

        // flag, ob letztes empfangenes Paket OK
        private static bool messagevalid;

        // flag, ob empfange Nachricht fehlerhaft war
        private static bool messageerror;

        // flag, falls eine eingehende Nachricht nicht ausgelesen wurde
        private static bool messageoverrun;

        // das Kommando im empfangenen Paket
        private static char message_cmd;

        // die Adresse im empfangenen Paket
        private static char message_adr;

        // Zustand des Empfangsparsers
        private static int receiver_status;

        // Klartextnachricht
        private static String botmessage;

        // ermöglicht es, dieses Event zu aufzurufen, sobald ein Bot-Paket verarbeitet wurde
        public static event BotEventHandler BotEvent;
        public delegate void BotEventHandler(Object sender, EventArgs ev);

        // gibt das aktuelle Serial Port Objekt zurück
        public SerialPort getSerialPort()
        {
            return SerialCom.serialPort1;
        }

        //*********************************************************************

        public static string DecodeMessage(string command)
        {
            // The last two characters carry the checksum, so the command must be at least two
            // characters long or Substring throws.
            string encoded = command.Substring(0, command.Length - 2);
            string cs = "";

            cs += command[command.Length - 2].ToString();
            cs += command[command.Length - 1].ToString();


            short checksum = 0;
            for (int i = 0; i < encoded.Length; i++) // Checksum ausrechnen
            {
                checksum += (short)encoded[i];
            }
            // The checksum is the sum of all characters before the two checksum characters, modulo
            // 4096, sent as two 6-bit digits offset by 61. For example, a sum of 4100 becomes 4,
            // which gives '=' (61 + 0) and 'A' (61 + 4).
            checksum %= 4096;

            if (( ((char)(61 + (checksum / 64))).ToString() + ((char)(61 + (checksum % 64))).ToString()) != cs)
            {
                // An empty string means the checksum did not match, and the receive handler treats
                // an empty result as a packet error.
                return "";
            }

            int a, k, kv;
            uint t, b, c, v1, v2, v3;

            cs = "";

            // Skips '#', the address and the command, and drops the two checksum characters.
            encoded = command.Substring(3, command.Length - 5); //swm ist weggefallen



            // Padding with '=' (61, decoding to 0) lets the loop read four characters past the end
            // without going out of range. Because the loop runs while kv <= k, it always runs one
            // more group than the data holds, so the result can end in extra NUL characters.
            kv = 0; k = encoded.Length; encoded = encoded + "=====";
            while (kv <= k)
            {
                a = encoded[kv++] - 61;
                b = (uint)(encoded[kv++] - 61);
                c = (uint)(encoded[kv++] - 61);
                t = (uint)(encoded[kv++] - 61);

                // Each group of four 6-bit characters gives three 8-bit characters, the reverse of
                // EncodeMessage.
                v1 = (uint)((a << 2) | (b >> 4));
                v2 = ((b & 0xF) << 4) | (c >> 2);
                v3 = ((c & 3) << 6) | t;

                cs += ((char)v1).ToString();
                cs += ((char)v2).ToString();
                cs += ((char)v3).ToString();
            }
            return cs;
        }

        //*********************************************************************
        public static string EncodeMessage(string message)
        {
            string sendmessage = "";
            byte input1, input2, input3;

            int length = message.Length;
            int nextstart = 0;

            while (length > 0)
            {
                if (length > 0)
                {
                    // Characters above 0xFF lose their high byte in this cast.
                    input1 = (byte)message[nextstart++];
                    length--;
                }
                else
                {
                    input1 = 0;
                }
                if (length > 0)
                {
                    input2 = (byte)message[nextstart++];
                    length--;
                }
                else
                {
                    input2 = 0;
                }
                if (length > 0)
                {
                    input3 = (byte)message[nextstart++];
                    length--;
                }
                else
                {
                    input3 = 0;
                }
                sendmessage += ((char)((input1 >> 2) + 61)).ToString();
                sendmessage += ((char)((((input1 & 0x03) << 4) | ((input2 & 0xF0) >> 4)) + 61)).ToString();
                sendmessage += ((char)((((input2 & 0x0F) << 2) | ((input3 & 0xC0) >> 6)) + 61)).ToString();
                sendmessage += ((char)((input3 & 0x3F) + 61)).ToString();
            }
            return sendmessage;
        }
        //*****************************************************************************

        // Erstellen eines Pakets in folgendem Format:
        // #AcooHELLO\n, bei dem cmd das Command ist (hier c), 
        // AA die Adresse (hier 0)
        // oo wieder eine Checksumme (hier 00), 
        // HELLO der Datenteil (hier HELLO) und \n wieder das Endbyte.
        public string CreateMessage(char cmd, char adr, string message)
        {
            string command = "";
            command += "#";
            // The address is sent offset by 0x61, so address 0 goes out as 'a'.
            command += ((char)(0x61 + adr)).ToString();
            command += cmd.ToString();
            command += EncodeMessage(message);
            //Checksumme berechnen
            short checksum = 0;
            // The checksum covers '#', the address, the command and the encoded data, matching
            // what DecodeMessage sums on receipt.
            for (int i = 0; i < command.Length; i++) // Checksum ausrechnen
            {
                checksum += (short)command[i];
            }

            checksum %= 4096;
            command += ((char)(0x3d + (checksum / 64))).ToString();
            command += ((char)(0x3d + (checksum % 64))).ToString();
            // The packet ends with '\r', which the receive parser takes as the end of a packet.
            command += "\r";
            return command;
        }
        //*******************************************************************************

        //COM-Port initialisieren.
        //ComPort ist ein string in der Form "COM50".
        //Baudrate ist immer 57600, Parität ist immer NONE und die DataBits sind immer 8.
        public int InitPort(string ComPort)
        {
            // A port this instance still holds open is closed before the new one replaces it.
            ClosePort();
            serialPort1 = new SerialPort();
            // The handler is attached before Open so that no incoming bytes are missed. ClosePort
            // detaches it again.
            serialPort1.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(serialPort1_DataReceived);

            try
            {
                serialPort1.PortName = ComPort;
                serialPort1.BaudRate = 57600;
                serialPort1.DataBits = 8;
                serialPort1.Open();
                serialPort1.DiscardInBuffer();
                serialPort1.DiscardOutBuffer();
                this.isOpen = true;
            }
            catch //falls der angegebene COM-Port nicht geladen werden kann, wird eine Fehlermeldung ausgegeben.
            {
                this.isOpen = false;
                serialPort1.Close();
                // Returns 1 on any failure to open the port and 0 on success.
                return 1;
            }
            return 0;
        }

        //SerialWrite schreibt einen String auf den Ausgang der Schnittstelle.
        public void SerialWrite(string data)
        {
            if (this.isOpen) serialPort1.Write(data);
        }

        //SerialWriteLine schreibt einen String und das abschließende <CR> auf den Ausgang der Schnittstelle.
        public void SerialWriteLine(string data)
        {
            if (this.isOpen) serialPort1.WriteLine(data);
        }

        //ClosePort schließt den COM-Port
        public void ClosePort()
        {
            if (this.isOpen)
            {
                serialPort1.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(serialPort1_DataReceived);
                serialPort1.Close();
                this.isOpen = false;
            }
        }
        //*****************************************************************************
        public string GetLastMessage()
        {
            if (messagevalid) return botmessage;
            return "";
        }

        //GetMessageValid gibt einen boolschen Wert zurück, ob das letzte Byte als Bot-Paket empfangen wurde.
        public bool IsMessageValid()
        {
            return messagevalid;
        }

        //GetMessageError gibt einen boolschen Wert zurück, ob das letzte empfangene Bot-Paket den Checksummen-Test nicht bestanden hat.
        public bool IsMessageError()
        {
            return messageerror;
        }

        //GetOverrun gibt an, ob die Nachricht nicht abgearbeitet wurde, bevor ein weiteres Bot-Paket empfangen wurde.
        public bool IsMessageOverrun()
        {
            return messageoverrun;
        }

        //Setzen der Variablen MessageValid, OverrunError und ChecksumError auf Null
        public void InvalidateMessage()
        {
            messagevalid = false;
            messageerror = false;
            messageoverrun = false;
        }

        //gibt den Botcommand des zuletzt empfangenen Pakets zurück.
        public char GetMessageCmd()
        {
            return message_cmd;
        }

        //gibt die Botadresse des zuletzt empfangenen Pakets zurück.
        public char GetMessageAdr()
        {
            return message_adr;
        }

        //MessageAddByte fügt dem string command ein Byte hinzu.
        public string MessageAddByte(byte value, string command)
        {
            command += ((char)value).ToString();
            return command;
        }


        //MessageAddInt16 fügt dem string command einen Integer mit zwei Byte hinzu.
        public string MessageAddInt16(short value, string command)
        {
            // Writes the value little-endian, low byte first, one character per byte.
            // MessageReadInt16 reverses this.
            byte c = 0;
            c = (byte)(value);
            command += ((char)c).ToString();
            c = (byte)(value >> 8);
            command += ((char)c).ToString();
            return command;
        }


        //MessageAddInt32 fügt dem string command einen Integer mit vier Bytes hinzu.
        public string MessageAddInt32(int value, string command)
        {
            byte c = 0;
            c = (byte)(value);
            command += ((char)c).ToString();
            c = (byte)(value >> 8);
            command += ((char)c).ToString();
            c = (byte)(value >> 16);
            command += ((char)c).ToString();
            c = (byte)(value >> 24);
            command += ((char)c).ToString();
            return command;
        }



        //*****************************************************************************
        //MessageReadByte liest ein Byte aus dem String command.
        public byte MessageReadByte(string command)
        {
            // Each reader expects its bytes at the start of the string, low byte first, with one
            // byte per character.
            return ((byte)command[0]);
        }



        //MessageReadInt16 liest einen Integer aus dem String command, der aus zwei Bytes besteht.
        public short MessageReadInt16(string command)
        {
            int pos = 0;
            short b = (short)(command[pos++]); // byte14
            return ((short)((command[pos++] << 8) + b)); // byte24
        }



        //MessageReadInt32 liest einen Integer aus dem String command, der aus vier Bytes besteht.
        public int MessageReadInt32(string command)
        {
            int pos = 0;
            int b = command[pos++]; // byte14
            int m1 = command[pos++]; // byte24
            int m2 = command[pos++]; // byte34
            // Rebuilds the value from the four bytes, high byte first: ((b3*256 + b2)*256 +
            // b1)*256 + b0.
            return ((((((command[pos++] << 8) + m2) << 8) + m1) << 8) + b); // byte44
        }


        //Parser, der die Datenbits verarbeitet, die von der Schnittstelle gelesen wurden.
        private static void serialPort1_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            int sData;
            EventArgs ev = new System.EventArgs();
            while (serialPort1.BytesToRead > 0) //solange noch bytes vorhanden sind.
            {
                // Runs on the serial port's worker thread, so BotEvent handlers are also called
                // off the UI thread.
                sData = serialPort1.ReadChar();

                switch (receiver_status) //Fallunterscheidung je nachdem ob in '#', address, command, datasection, checksum
                {
                    case 0:
                        // Bytes are ignored until a '#' starts a packet. After it, the address,
                        // the command and then the data are collected.
                        if (sData.CompareTo(35) == 0) //'#'
                        {
                            command = "#";
                            receiver_status = receiver_status + 1;
                        }
                        break;
                    case 1:
                        command += ((char)sData).ToString();
                        receiver_status = receiver_status + 1;
                        break;
                    case 2:
                        command += ((char)sData).ToString();
                        receiver_status = receiver_status + 1;
                        break;
                    case 3:
                        //bytes werden in den string command gespeichert, solange kein carriagereturn '\r' bzw. newline '\n'
                        //also Ende eines Bot-Pakets.
                        if ((sData.CompareTo(13) != 0) && (sData.CompareTo(10) != 0))
                        {
                            command += ((char)sData).ToString();
                            // A packet longer than 350 characters is dropped and the input is
                            // discarded, so a missing end byte cannot make the buffer grow without
                            // limit. The parser then waits for the next '#'.
                            if (command.Length > 350) //falls das letzte Endbyte gefehlt hat.
                            {
                                command = "";
                                serialPort1.DiscardInBuffer();
                                receiver_status = 0;
                            }
                        }
                        else
                        {
                            // A new packet is not decoded while the previous one is still marked
                            // valid. It is dropped and only the overrun flag is set, until
                            // InvalidateMessage is called; address and command stay those of the
                            // kept message.
                            if (messagevalid)
                            {
                                messageoverrun = true;
                            }
                            else
                            {
                                message_adr = command[1];
                                message_cmd = command[2];
                                botmessage = SerialCom.DecodeMessage(command);
                                if (botmessage == "")
                                {
                                    messageerror = true;
                                }
                                else
                                {
                                    messagevalid = true;
                                }
                            }
                            // This raises the event for every finished packet, whether valid, in
                            // error or overrun, when a handler is attached.
                            BotEvent?.Invoke(sender, ev);
                            receiver_status = 0;
                            command = "";
                        }
                        break;
                }
            }
        }
    }
}
