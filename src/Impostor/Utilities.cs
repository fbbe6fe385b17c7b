/*
 * Small static helpers for byte arrays and Unix time. Transmitter uses ArrayToSeparatedString to
 * print its address, and Transport uses SubArray to cut the product id out of an announcement.
 */
using System;
using System.Text;

namespace Impostor
{
    public static class Utilities
    {
        private static readonly DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long GetCurrentUnixTime()
        {
            // The cast drops the fractional part of the seconds elapsed since 1970-01-01 UTC.
            return (long)(DateTime.UtcNow - UNIX_EPOCH).TotalSeconds;
        }

        public static byte[] SubArray(byte[] array, int start, int length)
        {
            byte[] result = new byte[length];
            // Array.Copy throws if start plus length runs past the end of the array; Transport
            // checks for at least 4 bytes before taking bytes 0 to 3.
            Array.Copy(array, start, result, 0, length);
            return result;
        }

        public static byte[] ReverseArray(byte[] array)
        {
            // The clone is reversed, so the caller's array keeps its order.
            byte[] result = (byte[])array.Clone();
            Array.Reverse(result);
            return result;
        }

        public static String ArrayToSeparatedString(byte[] array, char separator)
        {
            return String.Join(separator.ToString(), array);
        }

        public static String ArrayToString(byte[] array)
        {
            return Encoding.ASCII.GetString(array);
        }

        /// <summary>
        /// Writes first and then second into a new array; offset is moved past every byte written.
        /// </summary>
        public static byte[] MergeArrays(byte[] first, byte[] second, ref int offset)
        {
            byte[] result = new byte[first.Length + second.Length];
            Array.Copy(first, 0, result, 0, first.Length);
            Array.Copy(second, 0, result, first.Length, second.Length);
            // offset grows by both lengths, so merging 3 and 5 bytes adds 8.
            offset += result.Length;
            return result;
        }

        public static byte[] Add(byte first, byte[] array)
        {
            byte[] result = new byte[array.Length + 1];
            result[0] = first;
            Array.Copy(array, 0, result, 1, array.Length);
            return result;
        }
    }
}
