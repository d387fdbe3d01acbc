/*
 * Holds the shared logger instance and transfer constants: the log name, a 4000000-byte default
 * chunk, and an upload limit of twice the processor count.
 */
using System;


namespace Welrovan.Quatrix.Transfer
{
    internal static class Debug
    {
        static readonly Diagnostics.Logger logger = Diagnostics.Logger.GetInstance();
        public static Diagnostics.Logger Logger { get { return logger; } }
    }

    internal static class Settings
    {
        public const string APP_LOG_NAME = "qxtransfer";
        public const int DEFAULT_CHUNK_SIZE = 4000000;
        public static readonly int MAX_UPLOAD_COUNT = Environment.ProcessorCount * 2;
    }
}
