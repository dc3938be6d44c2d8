using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using NLog;

namespace TlcConnector
{
    public static class Utils
    {
        public const double ConvertInchToMillimeter = 25.4;
        /// <summary>
        /// About 0.03937, so 10 mm becomes roughly 0.3937 in.
        /// </summary>
        public const double ConvertMillimeterToInch = 1 / ConvertInchToMillimeter;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [DllImport("kernel32.dll",
            EntryPoint = "GetStdHandle",
            SetLastError = true,
            CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll",
            EntryPoint = "AllocConsole",
            SetLastError = true,
            CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.StdCall)]
        private static extern int AllocConsole();

        private const int STD_OUTPUT_HANDLE = -11;
        private const int MY_CODE_PAGE = 437;
        /// <summary>
        /// Set after the first allocation, so later calls, and their welcome message, are ignored.
        /// </summary>
        private static bool _consoleAllocated = false;
        /// <summary>
        /// Allocate a new console for your program.
        /// http://stackoverflow.com/questions/958369/how-to-pop-up-new-console-in-c-sharp-forms-application
        /// </summary>
        public static void AllocateConsole(string welcomeMessage = null)
        {
            if (!_consoleAllocated)
            {
                AllocConsole();
                // GetStdHandle must be called after AllocConsole so that it returns the new
                // console's output handle.
                var stdout = new FileStream(new SafeFileHandle(GetStdHandle(STD_OUTPUT_HANDLE), true), FileAccess.Write);
                // Code page 437 is the classic console code page, so box and accented characters
                // print as the console expects.
                var encoding = Encoding.GetEncoding(MY_CODE_PAGE);
                var standardOut = new StreamWriter(stdout, encoding)
                {
                    AutoFlush = true
                };
                // Console.Out is replaced because a writer created before the console existed has
                // no valid handle.
                Console.SetOut(standardOut);
                _consoleAllocated = true;
                if (welcomeMessage != null)
                {
                    Console.Write(welcomeMessage);
                }
            }
        }

        /// <summary>
        /// <see href="http://stackoverflow.com/questions/311165/how-do-you-convert-byte-array-to-hexadecimal-string-and-vice-versa" />   
        /// </summary>
        /// <param name="bytes">Array of bytes to parse</param>
        /// <returns>Hexadecimal representation string</returns>
        public static string ByteArrayToHexString(byte[] bytes)
        {
            // Each byte yields two lowercase hex digits, e.g. {0x0A, 0xFF} gives "0aff".
            var c = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                c.AppendFormat("{0:x2}", b);
            }
            return c.ToString();
        }

        /// <summary>   
        /// <see href="http://stackoverflow.com/questions/9995838/how-to-convert-a-byte-array-to-a-hexadecimal-string-and-vice-versa" />
        /// </summary>
        public static byte[] HexStringToByteArray(string hexString)
        {
            // An odd length makes the last Substring throw; characters that are not hex make
            // Convert.ToByte throw.
            var numberChars = hexString.Length;
            var bytes = new byte[numberChars / 2];
            for (var i = 0; i < numberChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Retrieve the messages of the exception and of all its inner exceptions.
        /// Stop at the first exception without InnerException.
        /// </summary>
        /// <param name="exception"> The exception we want to print messages </param>
        /// <returns> A string containing the exception message hierarchy</returns>
        public static string GetFullMessage(this Exception exception)
        {
            var fullMessage = string.Empty;
            while (exception != null)
            {
                // Each message ends with a newline and inner messages get a header, e.g. two
                // levels give "outer\n\nInner exception message : \ninner\n".
                fullMessage += exception.Message + "\n";
                exception = exception.InnerException;

                if (exception != null)
                {
                    fullMessage += "\nInner exception message : \n";
                }
            }
            return fullMessage;
        }

        /// <summary>
        /// Retrieve the full exception stack trace including inner exceptions.
        /// </summary>
        public static string GetFullStackTrace(this Exception exception)
        {
            var fullMessage = string.Empty;
            while (exception != null)
            {
                fullMessage += exception.StackTrace + "\n";
                exception = exception.InnerException;

                if (exception != null)
                {
                    fullMessage += "\nInner exception stack trace : \n";
                }
            }
            return fullMessage;
        }

        /// <summary>
        /// Log a fatal error and exit the application when it is not running interactively.
        /// </summary>
        public static void ApplicationFatalExit()
        {
            Logger.Fatal("A fatal error occured, application will exit.");
            // In an interactive session the error is only logged and execution continues.
            if (!System.Environment.UserInteractive)
            {
                System.Environment.Exit(-1);
            }
        }

        /// <summary>
        /// See https://msdn.microsoft.com/en-us/library/windows/desktop/ms724429(v=vs.85).aspx
        /// This method queries WMI to find the operating system build number.
        /// </summary>
        /// <returns>OS build number</returns>
        public static ulong OsVersionBuild()
        {
            using var query = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            using var results = query.Get();
            // FirstOrDefault returns null when WMI yields no row, which then throws
            // NullReferenceException; a non-numeric BuildNumber makes Parse throw.
            return ulong.Parse(results.Cast<ManagementObject>().FirstOrDefault().Properties["BuildNumber"].Value.ToString());
        }
    }
}
