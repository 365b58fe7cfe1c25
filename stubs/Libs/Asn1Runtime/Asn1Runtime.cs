// Small replacement of the outside ASN.1 runtime library Com.Objsys.Asn1.Runtime, written for this project.
using System;

namespace Com.Objsys.Asn1.Runtime
{
    public class Asn1Integer
    {
        public Asn1Integer(long value)
        {
            Value = value;
        }

        public long Value { get; }
    }

    /// <summary>
    /// Unaligned PER bit writer: bits go most significant first, and the message is padded
    /// with 0 bits to whole bytes.
    /// </summary>
    public class Asn1PerEncodeBuffer
    {
        private int bitCount;

        public Asn1PerEncodeBuffer(bool aligned)
        {
            if (aligned)
            {
                throw new NotSupportedException("Only unaligned PER is supported");
            }
        }

        public byte[] Buffer { get; private set; } = new byte[64];

        public int MsgByteCnt => (bitCount + 7) / 8;

        public void EncodeBit(bool value)
        {
            if (bitCount / 8 >= Buffer.Length)
            {
                var larger = new byte[Buffer.Length * 2];
                Array.Copy(Buffer, larger, Buffer.Length);
                Buffer = larger;
            }

            if (value)
            {
                Buffer[bitCount / 8] |= (byte)(0x80 >> (bitCount % 8));
            }

            bitCount++;
        }

        /// <summary>
        /// Writes value - lb in the fewest bits that hold ub - lb; a value out of lb..ub throws.
        /// </summary>
        public void EncodeConstrainedWholeNumber(long value, long lb, long ub)
        {
            if (value < lb || value > ub)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, $"Value not in range {lb}..{ub}");
            }

            int bits = 0;
            for (ulong range = (ulong)(ub - lb); range > 0; range >>= 1)
            {
                bits++;
            }

            ulong offset = (ulong)(value - lb);
            for (int i = bits - 1; i >= 0; i--)
            {
                EncodeBit(((offset >> i) & 1) == 1);
            }
        }
    }
}
