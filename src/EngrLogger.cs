using System;
using System.IO;
using System.Text;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// The engineering log: one CSV line a call, appended to this start's ENGR&lt;n&gt;.TXT on the
    /// SD card and, while the console port is open, sent to the console.
    /// </summary>
    public static class EngrLogger
    {
        public enum ColumnNums
        {
            dateTime,
            state,
            comment,
            pressure,
            TOpt,
            bellowsPosition
        }

        // the board's SD card
        public const string logDirectory = "SD";
        private static readonly object[] columns = new object[6];
        private static readonly StringBuilder sbLine = new StringBuilder(512);
        private static string fileName;

        public static string getFileName(int fileNum)
        {
            return Path.Combine(logDirectory, "ENGR" + fileNum + ".TXT");
        }

        public static void writeToColumns(string comment)
        {
            writeToColumns(ColumnNums.dateTime, DateTime.Now, ColumnNums.state, SV.CurrentState, ColumnNums.comment, comment);
        }

        public static void writeToColumns(StringBuilder comment)
        {
            writeToColumns(comment.ToString());
        }

        // Pairs of a ColumnNums and its value; columns left out stay empty.
        public static void writeToColumns(params object[] columnsAndValues)
        {
            lock (sbLine)
            {
                Array.Clear(columns, 0, columns.Length);
                for (int i = 0; i + 1 < columnsAndValues.Length; i += 2)
                    columns[(int)(ColumnNums)columnsAndValues[i]] = columnsAndValues[i + 1];
                sbLine.Clear();
                for (int i = 0; i < columns.Length; i++)
                {
                    if (i > 0) sbLine.Append(',');
                    sbLine.Append(text(columns[i]));
                }
                if (fileName == null)
                {
                    Directory.CreateDirectory(logDirectory);
                    int fileNum = 0;
                    while (File.Exists(getFileName(fileNum))) fileNum++;
                    fileName = getFileName(fileNum);
                }
                File.AppendAllText(fileName, sbLine + Environment.NewLine);
                if (BTConsole.Instance.IsOpen) BTConsole.Instance.SendLine(sbLine);
            }
        }

        public static void getDirectory()
        {
            foreach (string file in Directory.GetFiles(logDirectory))
                writeToColumns(Path.GetFileName(file) + " " + new FileInfo(file).Length);
        }

        // A byte[] is its text up to its first zero byte, without its line end.
        internal static string text(object value)
        {
            byte[] bytes = value as byte[];
            if (bytes != null)
            {
                int end = Array.IndexOf(bytes, (byte)0);
                return Encoding.UTF8.GetString(bytes, 0, end < 0 ? bytes.Length : end).TrimEnd('\r', '\n');
            }
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff");
            return value == null ? "" : value.ToString();
        }
    }
}
