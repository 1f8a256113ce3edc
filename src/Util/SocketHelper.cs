/*
 * Builds a wire header by marshalling a COMMAND struct with version 0 and the given command and
 * data length into its native byte layout. Also reads an exact number of bytes from a
 * NetworkStream. StreamRead loops because a single Read may return fewer bytes than asked. It
 * returns false if the connection ends or any exception occurs, leaving the buffer partly filled.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NSEC.Core.PO;

namespace NSEC.Core.Util
{
    public static class SocketHelper
    {
        public static byte[] BuildPacketHeader(short cmd, uint len)
        {
            COMMAND command = new COMMAND();

            command.version = 0;
            command.command = cmd;
            command.dataLen = len;

            int numBytes = Marshal.SizeOf(command);
            byte[] data = new byte[numBytes];

            IntPtr structPtr = Marshal.AllocHGlobal(numBytes);
            // Marshal.SizeOf gives the native size, so the array holds exactly the struct's
            // marshalled bytes after the round trip through unmanaged memory.
            Marshal.StructureToPtr(command, structPtr, true);
            Marshal.Copy(structPtr, data, 0, numBytes);
            Marshal.FreeHGlobal(structPtr);
            return data;
        }



        /// <summary>
        /// 从流中读取指定长度的内容
        /// </summary>
        /// <param name="stream">流</param>
        /// <param name="buffer">读取内容的缓冲区</param>
        /// <param name="len">读取长度</param>
        /// <returns></returns>
        public static bool StreamRead(NetworkStream stream, ref byte[] buffer, int len)
        {
            bool result = false;
            try
            {
                int readed = 0;
                while (readed < len)
                {
                    // Reads at most 4096 bytes per call, so a 512-byte header needs a single call
                    // when all its data has arrived.
                    int currentlen = 4096;
                    if (( len - readed ) < 4096)
                    {
                        currentlen = len - readed;
                    }
                    int rlen = stream.Read(buffer, readed, currentlen);
                    if (rlen == 0)
                    {
                        // A zero-length read means the peer closed before len bytes arrived.
                        throw new Exception();
                    }
                    readed += rlen;
                }
                result = true;

            }
            catch
            {
            }
            return result;
        }
    }
}
