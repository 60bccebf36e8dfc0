// Stand-in for Intel's HLAPI library (HLAPI.dll), which no package registry serves. It holds only
// the members PowerMgmt calls, written from those calls. The AMT device behind the library is
// stood in for by the text file AMTDevice.txt beside HLAPI.dll: the AMT version, the Digest
// account, how far the AMT clock runs from universal time, and the alarms. Every change to the
// alarms is written back to that file, and every fault of the device is a ManageabilityException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Intel.Manageability.AlarmClock;
using Intel.Manageability.Exceptions;

namespace Intel.Manageability.Exceptions
{
    public class ManageabilityException : Exception
    {
        public ManageabilityException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}

namespace Intel.Manageability.AlarmClock
{
    public class AlarmInterval
    {
        private readonly int days;
        private readonly int hours;
        private readonly int minutes;

        public AlarmInterval(int days, int hours, int minutes)
        {
            this.days = days;
            this.hours = hours;
            this.minutes = minutes;
        }

        public override string ToString()
        {
            return days + " days " + hours + " hours " + minutes + " minutes";
        }
    }

    public class AlarmClockSettings
    {
        /// <summary>
        /// DateTime.MinValue when no alarm is set.
        /// </summary>
        public DateTime NextAlarmTime { get; internal set; }
        /// <summary>
        /// Null for a single alarm, and when no alarm is set.
        /// </summary>
        public AlarmInterval AlarmInterval { get; internal set; }
    }

    public interface IAlarmClock
    {
        AlarmClockSettings GetAlarmClockSettings();
        void DeleteAllAlarms();
        void SetSingleAlarm(DateTime startTime);
        void SetRecurringAlarm(DateTime startTime, AlarmInterval interval);
    }
}

namespace Intel.Manageability
{
    public class ConnectionInfoEX
    {
        public enum AuthMethod { Digest, Kerberos }

        /// <summary>
        /// The program passes the last three settings as null. The connection to this stand-in
        /// is the same with TLS or without, so it keeps neither that flag nor the certificate.
        /// </summary>
        public ConnectionInfoEX(string host, string userName, string password, bool secure, string certificate, AuthMethod authentication, object setting1, object setting2, object setting3)
        {
            Host = host;
            UserName = userName;
            Password = password;
            Authentication = authentication;
        }

        internal string Host { get; }
        internal string UserName { get; }
        internal string Password { get; }
        internal AuthMethod Authentication { get; }
    }

    public interface ITimeSynchronization
    {
        /// <summary>
        /// The time on the AMT clock.
        /// </summary>
        DateTime GetNetworkTime();
    }

    public interface IAMTInstance
    {
        int MajorVersion { get; }
        int MinorVersion { get; }
        ITimeSynchronization TimeSynchronization { get; }
        IAlarmClock AlarmClock { get; }
    }

    public static class AMTInstanceFactory
    {
        /// <summary>
        /// Connects to the device: throws when it does not answer (no AMTDevice.txt) or, with
        /// Digest, when the user name or password is not the device's.
        /// </summary>
        public static IAMTInstance CreateEX(ConnectionInfoEX connection)
        {
            return new AMTDevice(connection);
        }
    }

    class AMTDevice : IAMTInstance, ITimeSynchronization, IAlarmClock
    {
        const string AlarmKey = "Alarm=";
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        readonly string path = Path.Combine(Path.GetDirectoryName(typeof(AMTDevice).Assembly.Location), "AMTDevice.txt");
        readonly List<string> settingLines = new List<string>();
        readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        readonly List<KeyValuePair<DateTime, AlarmInterval>> alarms = new List<KeyValuePair<DateTime, AlarmInterval>>();
        readonly int clockOffsetMinutes;

        public AMTDevice(ConnectionInfoEX connection)
        {
            if (!File.Exists(path))
            {
                throw new ManageabilityException("No AMT device answered at " + connection.Host);
            }
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    if (line.StartsWith(AlarmKey, StringComparison.Ordinal))
                    {
                        alarms.Add(ParseAlarm(line.Substring(AlarmKey.Length)));
                        continue;
                    }
                    settingLines.Add(line);
                    int equals = line.IndexOf('=');
                    if (!line.StartsWith("#", StringComparison.Ordinal) && equals > 0)
                    {
                        settings[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
                string[] version = Setting("Version").Split('.');
                MajorVersion = int.Parse(version[0], CultureInfo.InvariantCulture);
                MinorVersion = version.Length > 1 ? int.Parse(version[1], CultureInfo.InvariantCulture) : 0;
                clockOffsetMinutes = int.Parse(Setting("ClockOffsetMinutes"), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException)
            {
                throw new ManageabilityException("The AMT device gave an unreadable answer: " + ex.Message, ex);
            }

            if (connection.Authentication == ConnectionInfoEX.AuthMethod.Digest
                && (connection.UserName != Setting("User") || connection.Password != Setting("Password")))
            {
                throw new ManageabilityException("Unauthorized: the AMT device refused user " + connection.UserName);
            }
        }

        public int MajorVersion { get; }
        public int MinorVersion { get; }
        public ITimeSynchronization TimeSynchronization { get { return this; } }
        public IAlarmClock AlarmClock { get { return this; } }

        public DateTime GetNetworkTime()
        {
            return DateTime.SpecifyKind(DateTime.UtcNow.AddMinutes(clockOffsetMinutes), DateTimeKind.Unspecified);
        }

        public AlarmClockSettings GetAlarmClockSettings()
        {
            AlarmClockSettings next = new AlarmClockSettings { NextAlarmTime = DateTime.MinValue };
            if (alarms.Count > 0)
            {
                KeyValuePair<DateTime, AlarmInterval> earliest = alarms.OrderBy(alarm => alarm.Key).First();
                next.NextAlarmTime = earliest.Key;
                next.AlarmInterval = earliest.Value;
            }
            return next;
        }

        public void DeleteAllAlarms()
        {
            alarms.Clear();
            Save();
        }

        public void SetSingleAlarm(DateTime startTime)
        {
            SetRecurringAlarm(startTime, null);
        }

        public void SetRecurringAlarm(DateTime startTime, AlarmInterval interval)
        {
            alarms.Add(new KeyValuePair<DateTime, AlarmInterval>(startTime, interval));
            Save();
        }

        string Setting(string name)
        {
            string value;
            if (!settings.TryGetValue(name, out value))
            {
                throw new FormatException(name + " is missing");
            }
            return value;
        }

        static KeyValuePair<DateTime, AlarmInterval> ParseAlarm(string text)
        {
            string[] parts = text.Split(';');
            DateTime start = DateTime.ParseExact(parts[0].Trim(), TimeFormat, CultureInfo.InvariantCulture);
            string[] interval = parts[1].Trim().Split(' ');
            if (interval[0] == "none")
            {
                return new KeyValuePair<DateTime, AlarmInterval>(start, null);
            }
            return new KeyValuePair<DateTime, AlarmInterval>(start, new AlarmInterval(
                int.Parse(interval[0], CultureInfo.InvariantCulture),
                int.Parse(interval[2], CultureInfo.InvariantCulture),
                int.Parse(interval[4], CultureInfo.InvariantCulture)));
        }

        void Save()
        {
            IEnumerable<string> alarmLines = alarms.Select(alarm => AlarmKey
                + alarm.Key.ToString(TimeFormat, CultureInfo.InvariantCulture) + "; "
                + (alarm.Value == null ? "none" : alarm.Value.ToString()));
            try
            {
                File.WriteAllLines(path, settingLines.Concat(alarmLines));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new ManageabilityException("The AMT device could not store its alarms: " + ex.Message, ex);
            }
        }
    }
}
