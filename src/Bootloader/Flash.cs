using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;

namespace Bootloader
{
    /// <summary>
    /// Sends an Intel HEX file to the device bootloader as fixed pages. Each page is an STX byte,
    /// 'p' and PAGESIZE data bytes, and the device must answer 'f' before the next page goes out.
    /// </summary>
    public class Flash
    {
        private static int PAGESIZE = 256;
        /// <summary>
        /// This holds PAGESIZE plus one, and nothing reads it.
        /// </summary>
        private static int PACKET_LENGTH = PAGESIZE + 1;

        public void flash()
        {
        }

        /* *******************************   Start Flash   ******************************* */
        private struct Hex_Line
        {
            public int datenLaenge;
            public int recordTyp;
            public byte[] data;
        };

        /// <summary>
        /// Reads one HEX record by fixed positions: the length sits at offsets 1-2, the record type
        /// at 7-8 and the data from 9 on. The line must start with ':' and hold at least 9 +
        /// 2*length characters, or Substring throws.
        /// </summary>
        private Hex_Line parse_line(String line)
        {
            Hex_Line hexline;
            // Hex digits may be upper or lower case; ArbitraryToDecimalSystem reads both.
            hexline.datenLaenge = (int)ArbitraryToDecimalSystem(line.Substring(1, 2).ToCharArray(), 16);
            hexline.recordTyp = (int)ArbitraryToDecimalSystem(line.Substring(7, 2).ToCharArray(), 16);
            hexline.data = new byte[hexline.datenLaenge];
            for (int i = 0; i < hexline.datenLaenge * 2; i += 2)
            {
                hexline.data[i / 2] = (byte)ArbitraryToDecimalSystem(line.Substring(9 + i, 2).ToCharArray(), 16);
            }
            return hexline;
        }

        public void flashHEX(String file_name, SerialPort serialPort, ProgressBar progress)
        {
            Hex_Line line;
            int packetCounter = 0;
            byte[] packet = new byte[PAGESIZE];
            for (int k = 0; k < packet.Length; k++) packet[k] = 0xFF;
            // The checksum is a byte sum over every page sent, including the 0xFF padding of the
            // last page, and it wraps modulo 256.
            byte checksum = 0;
            // Any answer other than No continues with the flash.
            if (MessageBox.Show("Wirklich flashen?\n" + file_name, "HEX flashen?", MessageBoxButtons.YesNo) == DialogResult.No)
                return;

            using StreamReader sr = new StreamReader(file_name);
            progress.Value = 0;
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();


            String read_line = sr.ReadLine();

            while (read_line != null)
            {
                // A malformed line throws out of this method; the using declaration closes the reader.
                line = parse_line(read_line);
                // Only data records (type 0) fill the page and the EOF record (type 1) flushes it.
                // Every other record type, including address records, is skipped, so data is
                // placed in file order and not by address.
                if (line.recordTyp == 0)
                {
                    // Bytes are copied one by one, so a record of any length fits.
                    for (int i = 0; i < line.datenLaenge; i++)
                    {
                        packet[packetCounter] = line.data[i];

                        packetCounter++;

                        // A page is sent only when exactly full. Because the counter moves by one,
                        // it hits PAGESIZE exactly and never skips past it.
                        if (packetCounter == PAGESIZE) //Paket mit Daten gefüllt
                        {
                            packetCounter = 0;
                            // Each full page advances the bar by one, so the caller must set
                            // Maximum to at least the page count, or the setter throws.
                            progress.Value += 1;

                            for (int j = 0; j < PAGESIZE; j++)
                            {
                                checksum += packet[j];
                            }


                            //Paket schicken
                            serialPort.Write(Convert.ToChar(2) + "");
                            serialPort.Write("p");
                            serialPort.Write(packet, 0, PAGESIZE);


                            //Auf Bestätigung warten
                            try
                            {
                                while (serialPort.ReadChar() != 'f') ;

                            }
                            catch (Exception)
                            {
                                MessageBox.Show("...TimeOut Error! Please retry");
                                sr.Close();
                                return;
                            }
                            // The page is padded with 0xFF so that the unfilled tail of the final
                            // page is sent as erased flash.
                            for (int k = 0; k < packet.Length; k++)
                            {
                                packet[k] = 0xFF;
                            }
                        }
                    }
                }
                else if (line.recordTyp == 1)    //EOF Zeile im HEX File
                {
                    // The last page is sent even when it is partly or wholly padding. With data
                    // ending exactly on a page boundary, this sends a page of only 0xFF.
                    progress.Value = progress.Maximum;

                    for (int j = 0; j < PAGESIZE; j++)
                    {
                        checksum += packet[j];
                    }


                    //Paket schicken
                    serialPort.Write(Convert.ToChar(2) + "");
                    serialPort.Write("p");
                    serialPort.Write(packet, 0, PAGESIZE);


                    //Auf Bestätigung warten
                    try
                    {
                        while (serialPort.ReadChar() != 'f') ;
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("...TimeOut Error! Please retry");
                        sr.Close();
                        return;
                    }
                }
                read_line = sr.ReadLine();
            }
            sr.Close();
            // The checksum packet reuses the page buffer: byte 0 is the checksum and the rest is
            // whatever the last page held.
            packet[0] = checksum;

            //Write checksum Packet
            serialPort.Write(Convert.ToChar(2) + "");
            serialPort.Write("c");
            serialPort.Write(packet, 0, PAGESIZE);

            //flash to RAM finished!
            try
            {
                char read = 'a';
                while (read != 'f' && read != 'n') read = (char)serialPort.ReadChar();
                if (read == 'n') MessageBox.Show("Verify Error! Bitte nochmal flashen.");
                else MessageBox.Show("Erfolgreich geflasht!");
            }
            catch (Exception)
            {
                MessageBox.Show("...TimeOut Error! Please retry");
                sr.Close();
                return;
            }
        }

        /* *******************************   END Flash   ******************************* */


        public static long ArbitraryToDecimalSystem(char[] number, int radix)
        {
            //check that the radix is valid, if it isn't then throw an exception
            if (radix < 2
                || radix > "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length)
                throw new ArgumentException("The radix must be >= 2 and <= " + "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length.ToString()
                );

            //create a new inited to 0.
            long decVal = 0;

            //create a new long for the base/factor value.
            long bFactor = 1;

            //go through the digits one-by-one in reverse order.
            for (int i = number.Length - 1; i >= 0; i--)
            {
                // Digits are read from the right with a growing factor. For example, "1F" in radix
                // 16 gives 15*1 + 1*16 = 31.
                char c = number[i];


                //if the character is '-' then it is the negative sign, so we negate and break out.
                if (i == 0 && c == '-')
                {
                    decVal = -decVal;
                    break;
                }

                //the integral/numeric value of c in the radix base
                int rVal = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(char.ToUpperInvariant(c));

                //was the character invalid for the specified radix?
                if (rVal == -1)
                    throw new ArgumentException(
                        "Invalid character in the arbitrary numeral system number",
                        "number"
                    );

                //multiple the digit's value by it's factor.
                decVal += rVal * bFactor;

                //calculate the next base/factor value.
                bFactor *= radix;
            }


            return decVal;
        }
    }
}
