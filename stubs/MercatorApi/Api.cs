// Stand-in for the maker's library MercatorApi, which no registry serves: only the members that src/
// calls. SQL Server can't be had here, so Zselect runs the query on SQLite (Mono.Data.Sqlite).
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace MercatorApi
{
    public static class Api
    {
        private static long lastIdent = DateTime.UtcNow.Ticks;

        /// <summary>
        /// Message of the last failed Zselect
        /// </summary>
        public static string LastError = "";

        public static bool IsWeb = false;

        /// <summary>
        /// Adds a trailing backslash unless the path already ends with one or with a slash
        /// </summary>
        public static string AddBS(string path)
        {
            return path.EndsWith("\\") || path.EndsWith("/") ? path : path + "\\";
        }

        /// <summary>
        /// Text between the first begin and the next end after it, "" when either is missing
        /// </summary>
        public static string StrExtract(string s, string begin, string end)
        {
            int start = s.IndexOf(begin, StringComparison.Ordinal);
            if (start == -1) return "";
            start += begin.Length;
            int stop = s.IndexOf(end, start, StringComparison.Ordinal);
            return stop == -1 ? "" : s.Substring(start, stop - start);
        }

        /// <summary>
        /// SHA-1 of the string, in hexadecimal
        /// </summary>
        public static string Xsha1(string s)
        {
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLower();
        }

        /// <summary>
        /// A new identifier, unique in this process: base 36 of a counter that starts at the clock
        /// </summary>
        public static string Ident()
        {
            long n = Interlocked.Increment(ref lastIdent);
            string id = "";
            for (; n > 0; n /= 36)
                id = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[(int)(n % 36)] + id;
            return "_" + id;
        }

        public static void StrToFile(string text, string file)
        {
            File.WriteAllText(file, text, Encoding.Default);
        }

        public static T Iif<T>(bool condition, T whenTrue, T whenFalse)
        {
            return condition ? whenTrue : whenFalse;
        }

        /// <summary>
        /// Path of a new empty file in the temp folder
        /// </summary>
        public static string TmpFilename()
        {
            return Path.GetTempFileName();
        }

        /// <summary>
        /// Enciphers the text with the key, one byte a character: XOR with the key's characters in turn
        /// </summary>
        public static byte[] Crypt(string text, string key)
        {
            byte[] crypted = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
                crypted[i] = (byte)(text[i] ^ key[i % key.Length]);
            return crypted;
        }

        /// <summary>
        /// Runs the query on the SQLite database file that repData names (never created when missing)
        /// and returns the filled DataSet, or null with the message in LastError
        /// </summary>
        public static DataSet Zselect(string repData, string sql, params MercatorSqlParam[] sqlParams)
        {
            // SQLite has no table hint (NOLOCK) and no type varbinary
            sql = Regex.Replace(sql, @"\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bvarbinary\s*(\(\s*\d+\s*\))?", "blob", RegexOptions.IgnoreCase);
            try
            {
                using (SqliteConnection connection = new SqliteConnection("Data Source=" + repData + ";FailIfMissing=True"))
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                {
                    foreach (MercatorSqlParam p in sqlParams)
                        command.Parameters.Add(new SqliteParameter(p.Name, p.Value));
                    DataSet ds = new DataSet();
                    new SqliteDataAdapter(command).Fill(ds);
                    return ds;
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return null;
            }
        }
    }
}
