/*
 * Keeps one shared list of alarms and raises property-change notifications so bound views refresh.
 * Add and Remove change the list in place and then announce ActiveAlarm and Count, while replacing
 * the whole list announces only Alarms.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TlcConnector.DataViewer
{
    public class AlarmManager : DataviewerComponent
    {
        private static AlarmManager _instance;
        public static AlarmManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AlarmManager();
                }
                return _instance;
            }
        }

        private List<Alarm> _Alarms;

        private AlarmManager()
        {
            Alarms = new List<Alarm>();
        }

        public Alarm ActiveAlarm
        {
            get
            {
                // OrderBy is stable, so among alarms tied at the top Severity the one added last
                // wins; for severities 1, 3, 3 it is the second 3. It yields the default value
                // when the list is empty.
                return Alarms.OrderBy(p => p.Severity).LastOrDefault();
            }
        }

        public List<Alarm> Alarms
        {
            get
            {
                return _Alarms;
            }
            set
            {
                // Compares references, so assigning the same list again raises no notification.
                if (_Alarms != value)
                {
                    _Alarms = value;
                    DoPropertyChanged("Alarms");
                }
            }
        }

        public int Count
        {
            get
            {
                return Alarms.Count;
            }
        }

        public void Add(Alarm alarm)
        {
            // Duplicates are allowed.
            Alarms.Add(alarm);
            UpdateProperties();
        }

        public void Remove(Alarm alarm)
        {
            // Removes only the first matching entry, and UpdateProperties still runs when nothing
            // was removed.
            if (Alarms.Contains(alarm))
            {
                Alarms.Remove(alarm);
            }
            UpdateProperties();
        }
        private void UpdateProperties()
        {
            DoPropertyChanged("ActiveAlarm");
            DoPropertyChanged("Count");
        }
    }
}
