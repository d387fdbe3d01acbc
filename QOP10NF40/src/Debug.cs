/*
 * Exposes one shared logger instance, fetched once when the class is first used, for the add-in's
 * code.
 */
namespace QOP10NF40
{
    internal static class Debug
    {
        private static readonly Welrovan.Quatrix.Diagnostics.Logger logger = Welrovan.Quatrix.Diagnostics.Logger.GetInstance();

        public static Welrovan.Quatrix.Diagnostics.Logger Logger => logger;
    }
}
