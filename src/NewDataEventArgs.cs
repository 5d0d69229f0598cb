using System;

namespace PipeConnector
{
    public class NewDataEventArgs : EventArgs
    {
        public byte Type;
        public string Timestamp;
        public byte[] Data;
        /// <summary>
        /// Cast to byte, so it matches Data.Length only up to 255. Throws when Data is null.
        /// </summary>
        public byte Length { [System.Diagnostics.DebuggerStepThrough] get { return (byte)Data.Length; } }

        public NewDataEventArgs()
        {
            Data = null;
        }

        public NewDataEventArgs(byte[] Data)
        {
            this.Data = Data;
        }

        public DateTime GetTime()
        {
            // The first 8 bytes are read as a DateTime.ToBinary value in machine byte order.
            // Shorter data gives MinValue.
            if (Data.Length >= 8)
                return DateTime.FromBinary(System.BitConverter.ToInt64(Data, 0));
            else
                return DateTime.MinValue;
        }
    }
}
