using System;

namespace SWModules
{
    public static class Utils
    {
        /// <summary>
        /// Clears field and copies field number index of source (the bytes between delimiters,
        /// up to the first zero byte) into it. Returns its length: 0 when there is no such field
        /// or it is empty.
        /// </summary>
        public static int getField(byte[] source, byte delimiter, int index, ref byte[] field)
        {
            Array.Clear(field, 0, field.Length);
            int start = 0;
            for (int i = 0; i < index; i++)
            {
                int next = Array.IndexOf(source, delimiter, start);
                if (next < 0)
                    return 0;
                start = next + 1;
            }
            int end = start;
            while (end < source.Length && source[end] != delimiter && source[end] != 0)
                end++;
            int length = Math.Min(end - start, field.Length);
            Array.Copy(source, start, field, 0, length);
            return length;
        }
    }
}
