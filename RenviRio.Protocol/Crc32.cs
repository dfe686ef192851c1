namespace RenviRio.Protocol
{
    /// <summary>
    /// The standard reflected CRC-32 (polynomial 0xEDB88320) that frames every packet. The caller
    /// seeds it and uses the value as returned: no final inversion is applied here.
    /// </summary>
    public static class Crc32
    {
        private static readonly uint[] Table = CreateTable();

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                var value = i;
                for (var bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0 ? (value >> 1) ^ 0xEDB88320u : value >> 1;
                }
                table[i] = value;
            }
            return table;
        }

        /// <summary>
        /// Updates crc with count bytes of buf starting at offset.
        /// </summary>
        public static uint calculate_crc32(uint crc, ref byte[] buf, int offset, int count)
        {
            for (var i = offset; i < offset + count; i++)
            {
                crc = Table[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }
    }
}
