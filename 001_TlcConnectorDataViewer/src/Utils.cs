using System;
using System.Linq;
using System.Windows;
using TlcConnectorApi;

namespace TlcConnector.DataViewer
{
    public static class Utils
    {
        /// <summary>
        /// The messages of the service's own refusals: the API's exceptions that take no argument.
        /// </summary>
        private static readonly string[] ServiceErrorMessages = typeof(DallavelException).Assembly.GetTypes()
            .Where(t => typeof(DallavelException).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
            .Select(t => ((Exception)Activator.CreateInstance(t)).Message)
            .ToArray();

        /// <summary>
        /// The service's root object as the main view model shows it.
        /// </summary>
        public static object Root => (Application.Current as App)?.Model?.Root;

        /// <summary>
        /// The alarm for the message of a failed service call: a warning when the service refused
        /// with one of its own errors (an instrument not connected, ...), an error for any other
        /// failure. Null for an empty message, or one that an alarm already shows.
        /// </summary>
        public static Alarm ToAlarm(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || AlarmManager.Instance.Alarms.Any(a => a.Message == message))
            {
                return null;
            }

            return new Alarm(message, ServiceErrorMessages.Contains(message) ? AlarmSeverity.Warning : AlarmSeverity.Error);
        }
    }
}
