namespace CommsLib
{
    public static class CRCHelper
    {
        /// <summary>
        /// CRC-16 with seed 0xFFFF and reflected polynomial 0xA001, the same algorithm as
        /// ModbusProto.Checksum. The result is always in 0..65535, and an empty buffer returns
        /// 0xFFFF.
        /// </summary>
        public static int Calc_CRC(byte[] buf)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < buf.Length; i++)
            {
                crc ^= buf[i];
                for (int j = 8; j != 0; j--)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        crc >>= 1;
                        crc ^= 0xA001;
                    }
                    else
                        crc >>= 1;
                }
            }
            return crc;

        }

        /// <summary>
        /// Simple checksum algorith. We have no great documentation on this
        /// or its purpose throughout the system. but I believe this is a
        /// checksum verification process given the readBuf[3] index value
        /// of the checksum. Without the vendor software, we cannot verify that this
        /// is correct at ALL times as well.
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        public static int Calc_SeldenorBusXORVal(byte[] buf)
        {
            // XOR of every byte seeded with 0x5A. An empty buffer returns 0x5A, and {0x01, 0x02,
            // 0x03, 0x04} gives 0x5A ^ 0x04 = 0x5E.
            byte xorCalc_byte = 0x5A;
            for(int i = 0; i < buf.Length; i++)
            {
                xorCalc_byte = (byte)(xorCalc_byte ^ buf[i]);
            }
            return xorCalc_byte;
            
        }
    }

}
