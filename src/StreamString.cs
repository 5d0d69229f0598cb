/*
 * Frames strings on a stream as a two-byte big-endian length followed by that many bytes of UTF-16
 * little-endian text. Both pipe ends use it for every message. Writes from all instances in a
 * process go through one static mutex.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;

namespace PipeConnector
{
    /// <summary>
    /// Class for handling streams and string reader.
    /// If the class is instantiated with an ioStream, this object can be dereferenced in writing to and reading from the stream.
    /// </summary>
    public class StreamString
    {
        /// <summary>
        /// Static, so all instances share it, and a write on any stream waits for a write on any
        /// other stream to finish.
        /// </summary>
        private static Mutex write_mutex = new Mutex();
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        /// <summary>
        /// Constructor function for installing the encoding and creating the stream to use for this ioStream.
        /// </summary>
        /// <param name="ioStream"></param>
        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        /// <summary>
        /// function for reading a string from the ioStream.
        /// </summary>
        /// <returns>the read string.</returns>
        public string ReadString()   
        {
            int len = 0;
            // End of stream returns -1 here, and the method then returns null.
            int leftoverbyte = ioStream.ReadByte();

            if (leftoverbyte >= 0)
            {
                // The first byte is the high byte; bytes 0x01 and 0x04 give 1*256+4 = 260 bytes,
                // or 130 UTF-16 characters.
                len = leftoverbyte * 256;
                leftoverbyte = ioStream.ReadByte();
                len += leftoverbyte;
                byte[] inBuffer = new byte[len];
                // Repeats the read because a pipe can return fewer bytes than asked for; the loop
                // stops early if a read returns 0.
                for (int read = 0, got = 1; read < len && got > 0; read += got)
                    got = ioStream.Read(inBuffer, read, len - read);
                return streamEncoding.GetString(inBuffer);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// function for writing a string to the ioStream.
        /// </summary>
        /// <param name="outString">string to be written to the ioStream.</param>
        /// <returns>bytes written, the 2 length bytes included.</returns>
        public int WriteString(string outString)
        {
            int result = 0;
            try
            {
                write_mutex.WaitOne();
                {
                    byte[] outBuffer = streamEncoding.GetBytes(outString);
                    int len = outBuffer.Length;

                    // A text longer than 65535 bytes is cut to 65534 bytes, so the length always
                    // fits in two bytes.
                    if (len > UInt16.MaxValue)
                    {
                        len = UInt16.MaxValue - 1;
                    }
                    // For example, "Raw:" is 8 bytes, written as header bytes 0 and 8, and the
                    // method returns 10.
                    ioStream.WriteByte((byte)(len / 256));
                    ioStream.WriteByte((byte)(len & 255));
                    ioStream.Write(outBuffer, 0, len);
                    ioStream.Flush();

                    result = len + 2;
                }
            }
            catch (Exception e)
            {
                
                // A failed write is only logged to the console, and the method returns 0.
                Console.WriteLine(String.Format("String writer exception {0}", e));
            }
            finally
            {
                write_mutex.ReleaseMutex();
            }

            return result;
        }
    }
}
