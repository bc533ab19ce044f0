using System;
using System.IO;

namespace Utilities
{
    /// <summary>
    /// A flash image cut into rows of one CAN frame's payload each, in image order.
    /// </summary>
    public class BinImage
    {
        private const int ROW_SIZE = 8;

        public class Row
        {
            public byte[] Data;
        }

        public uint DataSize { get; private set; }

        public Row[] Rows { get; private set; }

        /// <summary>
        /// Reads the whole stream; the last row is shorter when the size is not a multiple of
        /// ROW_SIZE. startAddress is where the image goes in the unit's flash, which
        /// UpdateProcess sends on its own.
        /// </summary>
        public BinImage(Stream stream, uint startAddress)
        {
            MemoryStream image = new MemoryStream();
            stream.CopyTo(image);
            byte[] bytes = image.ToArray();

            DataSize = (uint)bytes.Length;
            Rows = new Row[(bytes.Length + ROW_SIZE - 1) / ROW_SIZE];
            for (int i = 0; i < Rows.Length; i++)
            {
                int length = Math.Min(ROW_SIZE, bytes.Length - i * ROW_SIZE);
                Rows[i] = new Row { Data = new byte[length] };
                Array.Copy(bytes, i * ROW_SIZE, Rows[i].Data, 0, length);
            }
        }
    }
}
