/*
 * Unit checks of library helpers that need no running service: byte-size formatting, reading the
 * title, company and version attributes of the add-in assembly, comparing versions, and the
 * logger's level filter. VersionExtensions lets a bare Version stand where CheckVersion wants an
 * IProductVesion, by wrapping it in a private class that forwards each of the four parts.
 */
using System;
using System.IO;
using System.Linq;
using Welrovan.Environment;
using Welrovan.Quatrix.Diagnostics;
using Welrovan.Quatrix.Transfer;
using Xunit;

namespace Welrovan.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void ByteSizesUseDecimalPrefixesWithTwoDecimals()
        {
            // Decimal prefixes: 1234567 / 1000000 = 1.234567, shown with two decimals as 1.23 MB.
            // 999 is below 1000, so it stays in bytes. Exactly 1000 gives 1 kB with no trailing
            // zeros.
            Assert.Equal("1.23 MB", Formatting.FormatByteSizeString(1234567));
            Assert.Equal("999 B", Formatting.FormatByteSizeString(999));
            Assert.Equal("1 kB", Formatting.FormatByteSizeString(1000));
        }

        [Fact]
        public void ProductInfoReadsTheAddInAttributesAndCheckVersionComparesPartByPart()
        {
            var info = new ProductInfo(typeof(QOP10NF40.ThisAddIn).Assembly);
            Assert.Equal("Quatrix for Outlook", info.AssemblyTitle);
            Assert.Equal("Welrovan", info.AssemblyCompany);
            Assert.Equal(new Version(1, 0, 0, 0), info.Version);
            Assert.True(ProductInfo.CheckVersion(info, new Version(1, 0, 0, 1).Info()));
            Assert.True(ProductInfo.CheckVersion(new Version(0, 9, 9, 9).Info(), info));
            Assert.False(ProductInfo.CheckVersion(new Version(2, 0, 0, 0).Info(), new Version(1, 9, 9, 9).Info()));
            Assert.False(ProductInfo.CheckVersion(info, info));
        }

        [Fact]
        public void LoggerWritesLinesAtOrAboveItsLevel()
        {
            // The logger is one shared instance, so its file is pointed at a temp file and
            // restored before reading. AutoFlush puts each line in the file before ReadAllLines
            // runs.
            var logger = Logger.GetInstance();
            var path = Path.GetTempFileName();
            var old = logger.LogFullName;
            logger.LogFullName = path;
            logger.AutoFlush = true;
            logger.WriteOnLevel = LogLevel.Info;
            logger.Debug("test-source", "hidden");
            logger.Info("test-source", "shown", 5);
            logger.Error("test-source", new InvalidOperationException("boom"), "while testing");
            logger.LogFullName = old;
            var lines = File.ReadAllLines(path);
            // Debug is below the Info level, so only the Info and Error lines are written. The
            // Info arguments follow "source: " separated by spaces, giving "shown 5".
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("test-source: shown 5", lines[0]);
            Assert.Contains("ERROR", lines[1]);
            Assert.Contains("while testing System.InvalidOperationException: boom", lines[1]);
        }
    }

    static class VersionExtensions
    {
        class Product : IProductVesion
        {
            public Version Version { get; set; }
            public int Major => Version.Major;
            public int Minor => Version.Minor;
            public int Build => Version.Build;
            public int Revision => Version.Revision;
        }

        public static IProductVesion Info(this Version version)
        {
            return new Product { Version = version };
        }
    }
}
