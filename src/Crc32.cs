/*
 * Computes the standard CRC-32 of a byte array using a lookup table that the constructor fills.
 */
namespace ObtaRen
{
    /// <summary>
    /// Standard CRC-32 (reflected polynomial 0xEDB88320) of an update package.
    /// </summary>
    class Crc32
    {
        private const uint POLYNOMIAL = 0xEDB88320;
        private uint[] m_Table = new uint[256];

        public Crc32()
        {
            // Each table entry is its byte value run through eight shift steps, with the
            // polynomial XORed in whenever the low bit is 1.
            for (uint i = 0; i < m_Table.Length; i++)
            {
                uint val = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    val = (0 != (val & 1)) ? (val >> 1) ^ POLYNOMIAL : val >> 1;
                }
                m_Table[i] = val;
            }
        }

        public uint ComputeChecksum(byte[] arrBytes)
        {
            // Starting at all ones and complementing at the end means an empty array gives
            // ~0xFFFFFFFF, which is 0.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in arrBytes)
            {
                // Each byte costs one lookup, indexed by the low byte of the current CRC XOR that
                // byte.
                crc = (crc >> 8) ^ m_Table[(crc ^ b) & 0xFF];
            }
            return ~crc;
        }
    }
}
