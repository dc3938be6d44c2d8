/*
 * Keeps static tables of instrument text commands, keyed by two enums, where each entry pairs a
 * request key with a response regex. Unit and battery constants give names to the reply strings.
 * ClearResponse trims a raw reply, which can then be tested against the entry's pattern.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TlcConnector
{
    public class DallavelTlc
    {
        public const string ReadUnitMillimeter = "mm";
        public const string ReadUnitIn = "in";
        public const string ReadUnitInches = "inches";

        public const string ReadBatteryLevelNotOk = "0";
        public const string ReadBatteryLevelOk = "1";

        /// <summary>
        /// The literal dot that the ReadValue pattern expects between the integer digits and the
        /// fraction digits.
        /// </summary>
        public const char DecimalSeparator = '.';

        public enum TlcCommands
        {
            ReadValue,
            ReadReference,
            ReadSerialNumber,
            ReadUnit,
            ReadBatteryLevel,

            ReadUnitMillimeter,
            ReadUnitInches,
            SetUnitMillimeter,
            SetUnitInches
        }

        public enum TlcDeviceCommands
        {
            ReadSleepDelay,
            SetSleepDelay,
            PersistSleepDelay
        }

        /// <summary>
        /// The patterns are unanchored, so ReadValue finds "12.345" inside "12.345 mm" but rejects
        /// "12". The unit alternation "mm|in|inches" tries "in" first, so a reply of "INCHES"
        /// yields the match "IN". The set-unit entries use "^$", which only matches an empty reply.
        /// </summary>
        public static Dictionary<TlcCommands, TlcCommand> Commands = new Dictionary<TlcCommands, TlcCommand>()
        {
            { TlcCommands.ReadValue          , new TlcCommand("?", new Regex(@"[0-9]+\.[0-9]+")) },
            { TlcCommands.ReadReference      , new TlcCommand("ID?", new Regex(@"[0-9a-zA-Z_ \-]{6,}")) },
            { TlcCommands.ReadSerialNumber   , new TlcCommand("SN?", new Regex(@"[0-9]{1}[a-zA-Z]{1}[\-_ ]?[0-9a-zA-Z]{2,}")) },
            { TlcCommands.ReadUnit           , new TlcCommand("UNI?", new Regex($"{ReadUnitMillimeter}|{ReadUnitIn}|{ReadUnitInches}", RegexOptions.IgnoreCase)) },
            { TlcCommands.ReadBatteryLevel   , new TlcCommand("BAT?", new Regex("[0-9]{1}", RegexOptions.IgnoreCase)) },
            { TlcCommands.SetUnitMillimeter  , new TlcCommand("mm", new Regex("^$")) },
            { TlcCommands.SetUnitInches      , new TlcCommand("in", new Regex("^$")) },
        };

        /// <summary>
        /// PersistSleepDelay has a null ResponsePattern, unlike the other entries in either table.
        /// </summary>
        public static Dictionary<TlcDeviceCommands, TlcCommand> DeviceCommands = new Dictionary<TlcDeviceCommands, TlcCommand>()
        {
            { TlcDeviceCommands.ReadSleepDelay       , new TlcCommand("ATM?", new Regex(@"[0-9]+")) },
            { TlcDeviceCommands.SetSleepDelay        , new TlcCommand("ATM=", new Regex("^$")) },
            { TlcDeviceCommands.PersistSleepDelay    , new TlcCommand("WRE", null) },
        };

        /// <summary>
        /// Removes EOL characters in response string
        /// </summary>
        public static string ClearResponse(string response)
        {
            // Strips only trailing CR, LF, NUL and space characters, so "12.5\r\n" becomes "12.5"
            // and leading characters are kept. A null response throws NullReferenceException.
            return response.TrimEnd(new char[] { '\r', '\n', '\0', ' ' });
        }
    }
}
