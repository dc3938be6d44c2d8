/*
 * Lists the machine's serial ports through WMI. It queries every Plug and Play entity without a
 * configuration error and keeps those whose caption names a COM port in parentheses. For each, it
 * records the port name, caption and manufacturer, plus the USB vendor and product IDs taken from
 * the device ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace TlcConnector
{
    public class ComPortInfo
    {
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string Description { get; set; }
        public string Vid { get; set; }
        public string Pid { get; set; }

        // wmi serial port query adapted from http://stackoverflow.com/questions/1205766/query-a-list-of-comm-ports-from-windows
        public static List<ComPortInfo> GetComPorts()
        {
            var vcpDevices = new List<ComPortInfo>();

            ConnectionOptions options = ProcessConnection.ProcessConnectionOptions();
            ManagementScope connectionScope = ProcessConnection.ConnectionScope(System.Environment.MachineName, options, "\\root\\CIMV2");

            var query = new ObjectQuery(
                @"SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

            using (var searcher = new ManagementObjectSearcher(connectionScope, query))
            {
                foreach (ManagementObject device in searcher.Get())
                {
                    var caption = device?["Caption"];
                    if (caption != null)
                    {
                        var captionStr = caption.ToString();
                        // Matches "(COM3)" or a redirected "(COM3->COM7)"; only the first port
                        // name is captured.
                        var regex = new Regex(@"\((COM[0-9]{0,3})(?:->COM[0-9]{0,3}){0,1}\)");
                        var regexMatch = regex.Match(captionStr);

                        if (regexMatch.Success)
                        {

                            // extract VID & PID
                            string vid = "";
                            string pid = "";
                            string deviceID = device["DeviceID"]?.ToString();
                            if (deviceID != null)
                            {
                                // A device ID such as USB\VID_1A2B&PID_3C4D\... yields "1A2B" and
                                // "3C4D"; a missing part leaves an empty string.
                                vid = Regex.Match(deviceID, @"VID_([0-9a-fA-F]{4})").Groups[1].Value;
                                pid = Regex.Match(deviceID, @"PID_([0-9a-fA-F]{4})").Groups[1].Value;
                            }
                            var info = new ComPortInfo
                            {
                                Name = regexMatch.Groups[1].Value,
                                Description = captionStr,
                                Manufacturer = device["Manufacturer"]?.ToString(),
                                Vid = vid,
                                Pid = pid
                            };
                            vcpDevices.Add(info);
                        }
                    }
                }
            }

            // Empty when no device matches.
            return vcpDevices;
        }
    }
}
