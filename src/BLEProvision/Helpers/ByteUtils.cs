using System;
using System.Linq;
using System.Text;

namespace BLEProvision.Helpers
{
    class ByteUtils
    {
        /** Convert byte data to hex string data. */
        public static string getHexStringFromBytes(byte[] data)
        {
            if (data == null)
            {
                return "";
            }

            // Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff".
            StringBuilder builder = new StringBuilder(data.Length * 2);
            foreach (byte singleByte in data)
            {
                builder.AppendFormat("{0:x2}", singleByte);
            }
            return builder.ToString();
        }

        /** Convert byte data to hex string data - used when converting 16 bit UUIDs*/
        public static string getReversedHexStringFromBytes(byte[] data)
        {
            if (data == null)
            {
                return "";
            }

            // Reverses a copy so the caller's array keeps its order; {0x0D, 0x18} gives "180d".
            byte[] reversedData = (byte[])data.Clone();
            Array.Reverse(reversedData);

            StringBuilder builder = new StringBuilder(reversedData.Length * 2);
            foreach (byte singleByte in reversedData)
            {
                builder.AppendFormat("{0:x2}", singleByte);
            }
            return builder.ToString();
        }

        /** Convert byte data to uint data. uint8[1byte] or uint32[4byte]. */
        public static uint getUintFromBytes(byte[] data)
        {

            // Only 1 byte or at least 4 bytes yield a value; 2 or 3 bytes make ToUInt32 throw and
            // return 0.
            if (data == null || data.Length < 1)
            {
                return 0;
            }
            else if (data.Length == 1)
            {
                return (uint)data[0];
            }
            else
            {
                try
                {
                    // Longer arrays read only the first four bytes, in the machine's byte order.
                    return BitConverter.ToUInt32(data, 0);
                }
                catch
                {
                    return 0;
                }
            }
        }

        /** Convert byte data to uint16 data. */
        public static UInt16 getUInt16fromByteArray(byte[] data)
        {

            if (data == null || data.Length < 1)
            {
                return 0;
            }
            else if (data.Length == 1)
            {
                return (UInt16)data[0];
            }
            else
            {
                try
                {
                    // Arrays longer than two bytes read only the first two.
                    return BitConverter.ToUInt16(data, 0);
                }
                catch
                {
                    return 0;
                }
            }
        }

        /** Convert byte data to int data. int8[1byte] or int16[2byte]. **/
        public static int getIntFromBytes(byte[] data)
        {

            if (data == null || data.Length < 1)
            {
                return 0;
            }
            else if (data.Length == 1)
            {
                // A single byte is sign-extended, so 0xFF gives -1, not 255.
                return (sbyte)data[0];
            }
            else
            {
                try
                {
                    // Two or more bytes read the first two as a signed 16-bit value.
                    return BitConverter.ToInt16(data, 0);
                }
                catch
                {
                    return 0;
                }
            }
        }

        // data....[8bit], -128 to +127, * sign bit.
        public static int getSInt8FromBytes(byte[] data)
        {
            // Any length other than exactly one byte returns 0.
            if (data == null || data.Length != 1)
            {
                return 0;
            }

            // SInt8.
            return (sbyte)data[0];
        }

        public static int getUInt8FromByteArray(byte[] data)
        {
            if (data == null || data.Length != 1)
            {
                return 0;
            }
            // UInt8.
            return data[0];
        }

        /*
         * UTF-8 - All computers support
         * UTF-7 - Used in rare cases on old computers ( ISO-8859-1 )
         * UTF-16/Unicode - Windows OS, Smart phone OS ( Symbian, Android, iOS )
         * UTF-32 -Rare used, UNIX (Big Endian)
         * EUC-KR - Korea, Japan,China area Windows (Uses Multi-byte)
         * CPXXX -Based on code page
        */
        public static string getUTFStringFromBytes(byte[] data)
        {
            if (data == null)
            {
                return "";
            }

            byte[] filteredData = data;
            // Remove first 0 data.
            if (data.Length > 1 && data[0] == 0)
            {
                filteredData = new byte[data.Length - 1];
                Array.Copy(data, 1, filteredData, 0, filteredData.Length);
            }

            string utf8String = Encoding.UTF8.GetString(filteredData, 0, filteredData.Length);

            // In android, UTF8 String data is not cut off by '\0' because it is java String data ( not c type )
            // The bug that is not cut off '\0' is that app has shown bigger data than expected.

            if (utf8String.Contains("\0"))
            {
                // Text ends at the first NUL, so {0x00, 0x41, 0x42, 0x00, 0x43} gives "AB".
                return utf8String.Substring(0, utf8String.IndexOf('\0'));
            }
            return utf8String;
        }

        /** Convert int to uint8_t or uint16_t or uint32_t or uint64_t byte data. */
        public static byte[] ConvertInt32ToByteArray(int I32)
        {
            // Always four bytes, in the machine's byte order.
            return BitConverter.GetBytes(I32);
        }
        
        public static byte[] ConvertIntToByteArray(Int16 I16)
        {
            return BitConverter.GetBytes(I16);
        }

        public static byte[] ConvertIntToByteArray(UInt64 I64)
        {
            return BitConverter.GetBytes(I64);
        }

        public static byte[] ConvertIntToByteArray(Int64 I64)
        {
            return BitConverter.GetBytes(I64);
        }

        public static byte[] ConvertIntToByteArray(UInt16 I)
        {
            return BitConverter.GetBytes(I);
        }
        
        public static byte[] ConvertIntToByteArray(int I)
        {
            return BitConverter.GetBytes(I);
        }
        
        

        /** Convert hex string value to string without space. ex, '3A 7B 33' to '3A7B33' */
        public static byte[] HexStringToByteArray(string hex)
        {
            // Remove space.
            hex = hex.Replace(" ", "");
            // Reads digit pairs, so "3A 7B 33" gives {0x3A, 0x7B, 0x33}; an odd digit count or a
            // non-hex digit throws.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        public static byte[] padBytesWithNull(byte[] data, int length)
        {
            // Longer input is returned as the same array, not truncated.
            if(data.Length >= length)
            {
                return data;
            } else
            {
                // Trailing bytes stay zero, so 3 bytes padded to 5 end in two zeros.
                byte[] result = new byte[length];
                Array.Copy(data, result, data.Length);
                return result;
            }
        }
    }
}
