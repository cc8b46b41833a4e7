/*
 * Computes the ZIP CRC-32 of a byte range using a 256-entry lookup table that is built once, when
 * the class is first used.
 */
namespace GmExcelIO
{
    /// <summary>CRC-32/ISO-HDLC (the ZIP checksum), table driven.</summary>
    internal static class Crc32
    {
        private static readonly uint[] Table = MakeTable();

        private static uint[] MakeTable()
        {
            uint[] t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : (c >> 1);
                }
                t[n] = c;
            }
            return t;
        }

        public static uint Compute(byte[] data, int offset, int count)
        {
            // The register starts with every bit set and is inverted on return. Each byte picks
            // its table entry from its XOR with the register's low eight bits.
            uint c = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++)
                c = Table[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }
}
