/*
 * Schedules a machine either to power on through an AMT alarm clock or to shut down through
 * Windows scheduled tasks, or deletes all AMT alarms, depending on command-line switches. Main
 * checks the OS version and logs the arguments with the password masked. ParseInput then fills the
 * shared static Config and settles InputTime. After a signature check of the files the chosen path
 * needs, the delete and power-on paths open the static AMT connection with GetAMTVersion before
 * DeleteAlarm, or CheckAMTOSTime and PowerOn, use it, while power off goes to Shutdown. Steps log
 * through WriteLog, and any false or null result makes Main return 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Intel.Manageability;
using Intel.Manageability.AlarmClock;
using Intel.Manageability.Exceptions;
using System.Net;
using System.Globalization;



namespace PowerMgmt
{
    /// <summary>
    /// All state lives in static fields, so the methods share one Config and one AMT connection for
    /// the whole run, and the private constructor means no instance is made.
    /// </summary>
    class PwrMgmt
    {
        #region Power Mgmt Variables

        /// <summary>
        /// Holds the parsed options and derived values. ParseInput fills it, GetAMTVersion adds the
        /// version and CheckAMTOSTime adjusts the time and the UTC flag; a single object sits in
        /// Config for the run.
        /// </summary>
        public class Settings
        {
            /// <summary>
            /// 1 schedules power on and 0 power off. ParseInput sets 5 when -p is absent, and
            /// Main's power branches and CheckDigitalSignatures test only 1 and 0, so 5 selects
            /// neither action.
            /// </summary>
            public int PowerStatus;
            /// <summary>
            /// Local date and time of the action, built from -m, -d, -y and -c. It is moved to
            /// today or tomorrow when it has already passed, and in UTC mode CheckAMTOSTime shifts
            /// it by the gap between the AMT clock and UTC.
            /// </summary>
            public DateTime InputTime;
            /// <summary>
            /// 0 for a single event, 1 for a repeating one. It picks single versus recurring alarms
            /// in PowerOn and one-time versus weekly tasks in Shutdown, and with 0 a passed date is
            /// rejected by ParseInput.
            /// </summary>
            public int Reoccurance;
            /// <summary>
            /// Host name returned by a DNS lookup of the local machine name, set in Main; it is the
            /// AMT connection target and the /s value given to Schtasks.
            /// </summary>
            public string ComputerName;
            /// <summary>
            /// Set to empty when -a is absent, and GetAMTVersion reads an empty name as a request
            /// for Kerberos; any other value selects Digest with this name.
            /// </summary>
            public string UserName;
            /// <summary>
            /// Password from -a. Main's argument log replaces it with a placeholder and ParseInput
            /// logs only the user name, but it is handed to the AMT connection as is.
            /// </summary>
            public string Password;
            /// <summary>
            /// Major.Minor text from GetAMTVersion, for example "7.0"; a null result stops Main,
            /// and CheckVersion parses this text as a decimal.
            /// </summary>
            public string AMTVersion;
            /// <summary>
            /// Value passed as the argument to Turnoff.exe by the user-session task; the usage text
            /// calls it minutes, and power off defaults it to 1 when -t is absent.
            /// </summary>
            public int ShutdownTime;
            /// <summary>
            /// 1 connects to AMT over TLS and 0 without; -p 0 forces 0 and marks the switch as
            /// given.
            /// </summary>
            public int TLSSetting;
            /// <summary>
            /// Set by CheckAMTOSTime: true unless the AMT clock is within a minute of local time,
            /// in which case PowerOn converts the alarm time to UTC before sending it. It stays
            /// false on the delete path.
            /// </summary>
            public bool Setuniversaltime;
            /// <summary>
            /// True only when -del came with -s and without any scheduling switch; Main then runs
            /// DeleteAlarm.
            /// </summary>
            public bool Delete;
        }

        #region Misc Variables

        /// <summary>
        /// Connection settings built by GetAMTVersion from the host, user, password and TLS
        /// options; kept only as input for the factory call.
        /// </summary>
        private static ConnectionInfoEX ci;
        /// <summary>
        /// AMT handle created by GetAMTVersion. CheckAMTOSTime, DeleteAlarm and PowerOn all read
        /// it, so GetAMTVersion must succeed before any of them is called.
        /// </summary>
        private static IAMTInstance amt;
        #endregion

        /// <summary>
        /// Shared options object; Main creates it before ParseInput writes into it, and every later
        /// step reads from it.
        /// </summary>
        private static Settings Config;
        /// <summary>
        /// Threshold in minutes: in CheckAMTOSTime a clock gap with zero hours and fewer minutes
        /// than this counts as close, so no UTC switch or time shift is made.
        /// </summary>
        private static int DelayTime = 1;



        #endregion

        #region Initialization

        /// <summary>
        /// PwrMgmt Constructor
        /// </summary>
        private PwrMgmt()
        {
        }

        #endregion

        #region Program Entry

        /// <summary>
        /// Program Entry
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        [STAThread]
        static int Main(string[] args)
        {
            // The "Begin EWS" text marks the start of a run in the log; WriteLog's trimming keeps
            // lines starting from such a marker, so changing this text changes how the log is cut.
            WriteLog(System.DateTime.Now.ToString() + " - Begin EWS");

            // Accepts only OS version strings that contain one of the two listed kernel version
            // prefixes, after upper-casing; any other version returns 1 before the arguments are
            // even read.
            if (System.Environment.OSVersion.ToString().ToUpper(CultureInfo.CurrentCulture).Contains("MICROSOFT WINDOWS NT 6.1.76") || System.Environment.OSVersion.ToString().ToUpper(CultureInfo.CurrentCulture).Contains("MICROSOFT WINDOWS NT 6.2"))
            {
                // The match above is a substring test on the full version text, so build and
                // service-pack parts after the prefix do not matter.
                WriteLog(System.DateTime.Now.ToString() + " - OS Version supported.  Found Windows 7 version " + System.Environment.OSVersion.ToString());
            }
            else
            {
                Console.WriteLine("OS Version not supported.  Must be Windows 7 and found " + System.Environment.OSVersion.ToString());
                WriteLog(System.DateTime.Now.ToString() + " - OS Version not supported.  Must be Windows 7 and found " + System.Environment.OSVersion.ToString());
                return 1;
            }

            // Builds a copy of the arguments for the log in which the token after the -a user name
            // is replaced with a placeholder, so the password never reaches the log file.
            string logging = "";
            for (int i = 0; i < args.Length; i++)
            {
                // Tokens other than -a are copied unchanged, including the values of other
                // switches.
                if (args[i] != "-a")
                {
                    logging = logging +args[i] + " ";
                }
                else
                {
                    logging = logging + args[i] + " ";
                    try
                    {
                        // Moves to the user name after -a; when -a is the last token, reading
                        // args[i] throws and the empty catch simply ends the loop, since i is now
                        // past the end.
                        i++;
                        logging = logging + args[i] + " ";
                        // The password is masked only when a token follows the user name; for
                        // example "-a admin secret" is logged as "-a admin <password> ". The
                        // skipped token is not checked for being a switch.
                        if (i + 1 < args.Length)
                        {
                            i++;
                            logging = logging + "<password> ";
                        }
                    }
                    catch (IndexOutOfRangeException)
                    {
                    }
                }
            }
            // Written before parsing, so the raw argument list is in the log even when ParseInput
            // later rejects it.
            WriteLog(System.DateTime.Now.ToString() + " - Inputted Parameters with password removed: " + logging);


            // Config must exist before the computer name is stored in it and before ParseInput
            // writes the switches into it.
            Config = new Settings();
        
             // Resolves the local machine name through DNS; a failed lookup throws here, before
             // any argument is validated.
             System.Net.IPHostEntry computerInformation = System.Net.Dns.GetHostEntry(System.Environment.MachineName);
            Config.ComputerName = computerInformation.HostName;
            // ParseInput prints its own usage text and messages on failure, so Main only needs to
            // return 1.
            if (!ParseInput(args))
            {
                return 1;
            }

            // Runs after parsing because the set of files checked depends on PowerStatus.
            if (!CheckDigitalSignatures())
            {
                return 1;
            }

            // Delete runs before the power branches; ParseInput rejects -p together with -del, so
            // PowerStatus is 5 here and no power branch follows.
            if (Config.Delete.Equals(true))
            {
                // Opens the AMT connection into the static amt field, which DeleteAlarm needs;
                // CheckAMTOSTime is not called on this path, so Setuniversaltime keeps its default
                // false.
                Config.AMTVersion = GetAMTVersion();

                if (Config.AMTVersion == null)
                {
                    return 1;
                }

                if (!DeleteAlarm())
                {
                    return 1;
                }
            }

            // Power on needs the connection first, then the clock check adjusts InputTime and sets
            // Setuniversaltime, and only then does PowerOn set the alarm; calling PowerOn earlier
            // would use an unadjusted time and a default UTC flag.
            if (Config.PowerStatus.Equals(1))
            {
                Config.AMTVersion = GetAMTVersion();

                if (Config.AMTVersion == null)
                {
                    return 1;
                }

                //Check OS Time to AMT Time
                if (!CheckAMTOSTime())
                {
                    // A failed read of the AMT clock ends the run before any alarm is touched.
                    return 1;
                }

                if (!PowerOn())
                {
                    return 1;
                }
            }
            else if (Config.PowerStatus.Equals(0))
            {
                // Power off does not contact AMT at all; it only replaces Windows scheduled tasks.
                if (!Shutdown())
                {
                    return 1;
                }
            }


            // PowerStatus 5 without -del matches neither branch, so such a run ends here with 0
            // after parsing and logging.
            return 0;
        }

        #endregion

        #region Power Mgmt

        /// <summary>
        /// Reads the switches into Config and works out the final InputTime. It returns false after
        /// printing the usage text on any error, which bInvalidInput records.
        /// </summary>
        private static bool ParseInput(string[] inputs)
        {
            //Validate Inputs
            WriteLog(System.DateTime.Now.ToString() + " - ParsingInput: " + inputs.Length.ToString(CultureInfo.CurrentCulture) + " inputs");
            
            // Rejects too few or too many tokens before any switch is read; the shortest accepted
            // line is three tokens, such as "-del -s 1", and 21 is the upper bound.
            if (inputs.Length < 3 || inputs.Length > 21)
            {
                Console.WriteLine("");
                // This usage text appears three times in this method; when switches change, all
                // copies need the same update.
                Console.WriteLine("Usage: PowerMgmt.exe -p [1|0] -m month -d day -y year -c time -o [0:1] -s [0|1] [-t time] [-a username password] [-del].");
                Console.WriteLine("");
                Console.WriteLine("-p 1             Schedules power on");
                Console.WriteLine("-p 0             Schedules power off");
                Console.WriteLine("-m month         Month used for scheduling.  i.e. -m 9 for September");
                Console.WriteLine("-d day           Day used for scheduling i.e. -d 5 for the 5th");
                Console.WriteLine("-y year          Year used for scheduling. i.e. -y 2011. Year 2011.");
                Console.WriteLine("-c time          Time used for scheduling use 24 hour (13:00) or");
                Console.WriteLine("                 standard time HH:MM AM/PM i.e. 1:00 PM");
                Console.WriteLine("-o 0             Single Occurrence");
                Console.WriteLine("-o 1             Reoccurring Occurrence");
                Console.WriteLine("-s 0             Connect to AMT using Non-TLS");
                Console.WriteLine("-s 1             Connection to AMT using TLS");
                Console.WriteLine("                 -s is not needed for power off");
                Console.WriteLine("-t min           Time to initiate shutdown, defaults to 1 minute. (optional)");
                Console.WriteLine("-a admin pwd     If using Digest, include AMT user name and password. If using Kerberos, do not use this parameter.");
                Console.WriteLine("                 -a is not needed for power off");
                Console.WriteLine("-del             Deletes all alarm clocks. Requires -s and optionally -a");

                return false;
            }

            //End Validation
            //Begin Reading Inputted Values

            #region local variables for inputted data
            bool bPSpecified = false;
            // One flag per switch records that it parsed successfully; the flags drive the
            // duplicate checks in the loop and the completeness checks after it.
            bool bDSpecified = false;
            bool bOSpecified = false;
            // bInvalidInput collects every error instead of returning at once, so all bad switches
            // are logged in one run before the single usage printout near the end.
            bool bInvalidInput = false;
            bool bAMTUser = false;
            bool bTimeSpecified = false;
            bool bTLSSet = false;
            bool bSubMin = false;
            bool bYear = false;
            bool bMonth = false;
            bool bDelete = false;
            // bDatePassed marks that InputTime was moved off the entered date; a single-occurrence
            // request is then rejected after the other checks.
            bool bDatePassed = false;

            // Date parts stay 0 until their switch parses; they are used only when month, day,
            // year and time were all given and -del was not.
            int months = 0;
            int days = 0;
            int years = 0;
            // times receives the hour and minute strings split from -c; the placeholder entry is
            // replaced when -c is read.
            string[] times = new string[1];
            times[0] = "NONE";
            // amPm stays "NONE" for 24-hour input and holds the AM or PM token for 12-hour input;
            // both the time check and the later DateTime.Parse branch on this text.
            string amPm = "NONE";

            #endregion

            // Each case advances i past the value it consumes, so values are not seen as switches;
            // a switch at the very end makes inputs[i] throw IndexOutOfRangeException, which its
            // case catches as invalid input.
            for (int i = 0; i < inputs.Length; i++)
            {
                // Switch names are matched case-insensitively by lowering them with the current
                // culture.
                switch (inputs[i].ToLower(CultureInfo.CurrentCulture))
                {
                    #region -p to power on or off
                    case "-p":
                        // The index moves to the value before the duplicate check, so a repeated
                        // -p still skips over its value.
                        i++;
                        if (!bPSpecified)
                        {
                            try
                            {
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: -p " + inputs[i]);
                                // Convert.ToInt32 throws FormatException for non-numeric text,
                                // caught below; a number other than 0 or 1, such as 2, falls to
                                // the else branch.
                                Config.PowerStatus = Convert.ToInt32(inputs[i], CultureInfo.CurrentCulture);
                                if (Config.PowerStatus == 1 || Config.PowerStatus == 0)
                                {
                                    bPSpecified = true;
                                    if (Config.PowerStatus.Equals(0))
                                    {
                                        // Power off does not connect to AMT, so TLS is marked as
                                        // given with 0; a later -s is then skipped by the -s case
                                        // without error.
                                        bTLSSet = true;
                                        Config.TLSSetting = 0;
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("Invalid Input for -p");
                                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Did not find 1 or 0 inputted.");
                                    bInvalidInput = true;
                                }
                            }
                            catch (FormatException)
                            {
                                Console.WriteLine("Invalid Input for -p");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Unable to Convert the parameter for Power On or Off");
                                bInvalidInput = true;
                            }
                            catch (IndexOutOfRangeException)
                            {
                                Console.WriteLine("Invalid Input for -p");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Unable to Convert the parameter for Power On or Off");
                                bInvalidInput = true;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Invalid Input for -p");
                            WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Found a 1 and 0 inputted for PowerOn and Off.  Need only one inputted.");
                            bInvalidInput = true;
                        }
                        break;
                    #endregion

                    #region -m for month inputted for power on
                    case "-m":
                        i++;
                        if (!bMonth)
                        {
                            try
                            {
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: -m " + inputs[i]);
                                // Only 1 to 12 is accepted; for example -m 13 sets the error flag
                                // but leaves bMonth false, so the date is later reported as
                                // missing too.
                                months = Convert.ToInt32(inputs[i], CultureInfo.CurrentCulture);
                                if (months >= 1 && months <= 12)
                                {
                                    bMonth = true;
                                }
                                else
                                {
                                    Console.WriteLine("Invalid Input for -m");
                                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Month should be between 1-12");
                                    bInvalidInput = true;
                                }
                            }
                            catch (FormatException)
                            {
                                Console.WriteLine("Invalid Input for -m");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Unable to Convert the parameter for Month");
                                bInvalidInput = true;
                            }
                            catch (IndexOutOfRangeException)
                            {
                                Console.WriteLine("Invalid Input for -m");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Unable to Convert the parameter for Month");
                                bInvalidInput = true;
                            }

                        }
                        else
                        {
                            Console.WriteLine("Invalid Input for -m");
                            WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Found month entered twice.  Need only one inputted.");
                            bInvalidInput = true;
                        }
                        break;
                    #endregion

                    #region -d for day found for power on
                    case "-d":
                        i++;
                        if (!bDSpecified)
                        {
                            try
                            {
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: -d " + inputs[i]);
                                // Any day from 1 to 31 passes here regardless of month; an
                                // impossible date such as day 31 with month 2 is left to
                                // DateTime.Parse, whose FormatException then marks the input
                                // invalid.
                                days = Convert.ToInt32(inputs[i], CultureInfo.CurrentCulture);
                                if (days >= 1 && days <= 31)
                                {
                                    bDSpecified = true;
                                }
                                else
                                {
                                    Console.WriteLine("Invalid Input for -d");
                                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Day should be between 1-31");
                                    bInvalidInput = true;
                                }
                            }
                            catch (FormatException)
                            {
                                Console.WriteLine("Invalid Input for -d");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Unable to Convert the parameter for Day");
                                bInvalidInput = true;
                            }
                            catch (IndexOutOfRangeException)
                            {
                                Console.WriteLine("Invalid Input for -d");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Unable to Convert the parameter for Day");
                                bInvalidInput = true;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Invalid Input for -d");
                            WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Found day entered twice.  Need only one inputted.");
                            bInvalidInput = true;
                        }
                        break;
                    #endregion

                    #region -y for year found for power on
                    case "-y":
                        i++;
                        if (!bYear)
                        {
                            try
                            {
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: -y " + inputs[i]);
                                years = Convert.ToInt32(inputs[i], CultureInfo.CurrentCulture);
                                // Checks the digit count by formatting the parsed number, so 2011
                                // passes while 211 or 20110 fail; leading zeros vanish in the
                                // conversion, so "02011" is read as 2011 and passes.
                                if (years.ToString(CultureInfo.CurrentCulture).Length == 4)
                                {
                                    bYear = true;
                                }
                                else
                                {
                                    Console.WriteLine("Invalid Input for -y");
                                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Year should be between 4 digits long");
                                    bInvalidInput = true;
                                }
                            }
                            catch (FormatException)
                            {
                                Console.WriteLine("Invalid Input for -y");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Unable to Convert the parameter for Year");
                                bInvalidInput = true;
                            }
                            catch (IndexOutOfRangeException)
                            {
                                Console.WriteLine("Invalid Input for -y");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Unable to Convert the parameter for Year");
                                bInvalidInput = true;
                            }

                        }
                        else
                        {
                            Console.WriteLine("Invalid Input for -y");
                            WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Found year entered twice.  Need only one inputted.");
                            bInvalidInput = true;
                        }
                        break;
                    #endregion

                    #region -c for time (hh:mm)
                    case "-c":
                        i++;
                        if (!bTimeSpecified)
                        {
                            try
                            {
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: -c " + inputs[i]);
                                try
                                {
                                    // Peeks at the token after the time without consuming it. A
                                    // token containing '-' is the next switch, so the time is
                                    // 24-hour; AM or PM makes it 12-hour; anything else is an
                                    // error. At the end of the arguments the peek throws, the
                                    // inner catch ignores it, and amPm keeps "NONE".
                                    amPm = inputs[i + 1];
                                    if (amPm.Contains('-'))
                                    {
                                        amPm = "NONE";
                                    }
                                    else
                                    {
                                        if (!amPm.ToUpper(CultureInfo.CurrentCulture).Equals("AM") && !amPm.ToUpper(CultureInfo.CurrentCulture).Equals("PM"))
                                        {
                                            Console.WriteLine("Invalid Input for -c");
                                            WriteLog(System.DateTime.Now.ToString() + " - ParseInput: AM/PM part of the time is not valid.");
                                            bInvalidInput = true;
                                         }
                                    }

                                }
                                catch (IndexOutOfRangeException)
                                {
                                        //don't need to do anything here
                                }
                                // Splits on ':' so "13:05" gives "13" and "05"; text without a
                                // colon gives one part, and reading times[1] below throws
                                // IndexOutOfRangeException, which the outer catch treats as
                                // invalid.
                                times = inputs[i].Split(':');


                                // Three or more parts, such as "1:2:3", are flagged here, but the
                                // range checks below still run on the first two parts.
                                if (times.Length > 2) //needs to be HH:Mm
                                {
                                    Console.WriteLine("Invalid Input for -c");
                                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: time format not HH:MM");
                                    bInvalidInput = true;
                                }
                                //Check for HH:MM
                                if (amPm.ToUpper(CultureInfo.CurrentCulture) == "NONE")
                                {
                                    // The 24-hour form needs an hour from 0 to 23 and a minute
                                    // from 0 to 59; for example "24:00" and "12:60" both fail.
                                    if (Convert.ToInt32(times[0], CultureInfo.CurrentCulture) < 24 && Convert.ToInt32(times[1], CultureInfo.CurrentCulture) < 60 && Convert.ToInt32(times[0], CultureInfo.CurrentCulture) >= 0 && Convert.ToInt32(times[1], CultureInfo.CurrentCulture) >= 0)
                                    {
                                        bTimeSpecified = true;
                                    }
                                    else
                                    {
                                        Console.WriteLine("Invalid Input for -c");
                                        WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Invalid 24 hour time inputted.");
                                        bInvalidInput = true;
                                    }
                                }
                                else
                                {
                                    // The 12-hour form checks only that the hour is below 13 and
                                    // the minute below 60. The extra i++ consumes the AM/PM token
                                    // so the loop does not treat it as an unknown switch.
                                    if (Convert.ToInt32(times[0], CultureInfo.CurrentCulture) < 13 && Convert.ToInt32(times[1], CultureInfo.CurrentCulture) < 60)
                                    {
                                        i++;
                                        bTimeSpecified = true;
                                    }
                                    else
                                    {
                                        Console.WriteLine("Invalid Input for -c");
                                        WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Invalid time inputted.");
                                        bInvalidInput = true;
                                    }
                                }

                            }
                            catch (FormatException)
                            {
                                Console.WriteLine("Invalid Input for -c");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Invalid input for Time");
                                bInvalidInput = true;
                            }
                            catch (IndexOutOfRangeException)
                            {
                                Console.WriteLine("Invalid Input for -c");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Invalid input for Time");
                                bInvalidInput = true;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Invalid Input for -c");
                            WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Invalid input for Time");
                            bInvalidInput = true;
                        }
                        break;
                    #endregion

                    #region -o for alarm occurrence
                    case "-o":
                        i++;
                        if (!bOSpecified)
                        {
                            try
                            {
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: -o " + inputs[i]);
                                // Only 0 and 1 are accepted; a repeat of -o is rejected in the
                                // else branch below.
                                Config.Reoccurance = Convert.ToInt32(inputs[i], CultureInfo.CurrentCulture);
                                if (Config.Reoccurance.Equals(0) || Config.Reoccurance.Equals(1))
                                {
                                    bOSpecified = true;
                                }
                                else
                                {
                                    Console.WriteLine("Invalid Input for -o");
                                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Occurrence switch does not have a valid input.");
                                    bInvalidInput = true;
                                }
                            }
                            catch (IndexOutOfRangeException)
                            {
                                Console.WriteLine("Invalid Input for -o");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Unable to compare occurrence bit.");
                                bInvalidInput = true;
                            }
                            catch (FormatException)
                            {
                                Console.WriteLine("Invalid Input for -o");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Unable to convert input to -o.");
                                bInvalidInput = true;
                            }
                        }
                        else
                        {
                            Console.WriteLine("Invalid Input for -o");
                            WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Found a reoccuring and single occurrence switch.  Need only one inputted.");
                            bInvalidInput = true;
                        }
                        break;
                    #endregion

                    #region -s for tls setting
                    case "-s":
                        i++;
                        // -s is parsed only when neither an earlier -s nor -p 0 has marked TLS as
                        // set.
                        if (!bTLSSet)
                        {
                            try
                            {
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: -s " + inputs[i]);
                                Config.TLSSetting = Convert.ToInt32(inputs[i], CultureInfo.CurrentCulture);
                                if (Config.TLSSetting.Equals(1) || Config.TLSSetting.Equals(0))
                                {
                                    bTLSSet = true;
                                }
                                else
                                {
                                    Console.WriteLine("Invalid input for -s");
                                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: TLS setting is not 1 or 0.  Please use correct switch.");
                                    bInvalidInput = true;
                                }
                            }
                            catch (IndexOutOfRangeException)
                            {
                                Console.WriteLine("Invalid input for -s");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Unable to store tls settings.");
                                bInvalidInput = true;
                            }
                            catch (FormatException)
                            {
                                Console.WriteLine("Invalid input for -s");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Unable to store tls settings.");
                                bInvalidInput = true;
                            }
                        }
                        else
                        {
                            // A repeat is an error only when power on was already parsed. With -p
                            // 0 first, or before any -p, the extra -s and its value are skipped;
                            // for example "-p 0 -s 1" keeps TLSSetting 0.
                            if (Config.PowerStatus.Equals(1))
                            {
                                Console.WriteLine("Invalid input for -s");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Found more than one tls switch.  Need only one inputted.");
                                bInvalidInput = true;
                            }
                        }
                        break;
                    #endregion

                    #region -t for submit time
                    case "-t":
                        // -t has no duplicate check, so a later -t overwrites an earlier one;
                        // negative numbers convert without error, and only overflow or non-numeric
                        // text is rejected.
                        i++;
                        try
                        {
                            WriteLog(System.DateTime.Now.ToString() + " - ParseInput: -t " + inputs[i]);
                            Config.ShutdownTime = Convert.ToInt32(inputs[i], CultureInfo.CurrentCulture);
                            bSubMin = true;
                        }
                        catch (OverflowException)
                        {
                            Console.WriteLine("Invalid input for -t");
                            WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Problem reading the minutes input from the time switch.");
                            bInvalidInput = true;
                        }
                        catch (IndexOutOfRangeException)
                        {
                            Console.WriteLine("Invalid input for -t");
                            WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Problem reading the minutes input from the time switch.");
                            bInvalidInput = true;
                        }
                        catch (FormatException)
                        {
                            Console.WriteLine("Invalid input for -t");
                            WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Problem reading the minutes input from the time switch.");
                            bInvalidInput = true;
                        }
                        break;
                    #endregion

                    #region -a for AMT user and password
                    case "-a":
                        // Consumes the next two tokens as user name and password without checking
                        // whether either looks like a switch.
                        i += 1;
                        try
                        {
                            // Only the user name is written to the log here; the password stays
                            // out of it.
                            WriteLog(System.DateTime.Now.ToString() + " - ParseInput: -a " + inputs[i]);
                            Config.UserName = inputs[i];
                            i++;
                            try
                            {
                                Config.Password = inputs[i];
                                // bAMTUser is set only when both tokens exist; otherwise the
                                // credentials are cleared after the loop.
                                bAMTUser = true;
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Setting to Digest");
                            }
                            catch (IndexOutOfRangeException)
                            {
                                Console.WriteLine("Missing information for Digest");
                                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Digest account selected but no password sent in with user account.");
                                bInvalidInput = true;
                            }
                        }
                        catch (IndexOutOfRangeException)
                        {
                            Console.WriteLine("-a was used in the command line with no input. If using Kerberos, do not use -a.  If using Digest, please input AMT username and password.");
                            WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Missing input for -a.");
                            bInvalidInput = true;
                        }
                        break;
                    #endregion

                    // -del takes no value; its combination with other switches is checked after
                    // the loop.
                    case "-del":
                        WriteLog(System.DateTime.Now.ToString() + " - ParseInput: -del switch was found.");
                        bDelete = true;
                        break;

                    // Any other token, such as an unknown switch or an extra value after a switch,
                    // makes the input invalid; it is only logged, and the user sees the usage text
                    // later.
                    default:
                        WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Invalid arguement found for " + inputs[i]);
                        bInvalidInput = true;
                        break;
                }
            }


           
            //Assume False as in ignore option
            if (!bPSpecified)
            {
                // 5 marks that no power action was requested; Main's power branches test only 1
                // and 0.
                Config.PowerStatus = 5;
            }



            //Get CurrentCulture and format
            if (!bDelete && bMonth && bDSpecified && bYear && bTimeSpecified)
            {
                // Builds the date in the order of the current culture's short date pattern, so
                // DateTime.Parse with the current culture reads the parts as intended.
                DateTimeFormatInfo dateFormat = CultureInfo.CreateSpecificCulture(System.Globalization.CultureInfo.CurrentCulture.Name).DateTimeFormat;
                WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Date/Time pattern is " + dateFormat.ShortDatePattern);
                
                // firstField, secondField and thirdField hold the date in culture order. For
                // example, with "dd/MM/yyyy" and -m 9 -d 5 -y 2011, they become 5, 9 and 2011. The
                // todayFirstField, todaySecondField and todayThirdField hold today's date in the
                // same order.
                string dateTimePattern = dateFormat.ShortDatePattern;
                string firstField = "NONE";
                string secondField = "NONE";
                string thirdField = "NONE";


                string todayFirstField = "NONE";
                string todaySecondField = "NONE";
                string todayThirdField = "NONE";
                try
                {
                    // Splits the pattern on the culture's date separator and looks for M, D or Y
                    // in each piece after upper-casing. A piece with none of them leaves its field
                    // "NONE", and a pattern with fewer than three pieces throws at patterns[1] or
                    // patterns[2] and fails the parse.
                    string[] patterns = dateTimePattern.Split(dateFormat.DateSeparator.ToCharArray());
                    if (patterns[0].ToUpper(CultureInfo.CurrentCulture).Contains('M'))
                    {
                        firstField = months.ToString(CultureInfo.CurrentCulture);
                        todayFirstField = DateTime.Now.Month.ToString(CultureInfo.CurrentCulture);
                    }
                    else if (patterns[0].ToUpper(CultureInfo.CurrentCulture).Contains('D'))
                    {
                        firstField = days.ToString(CultureInfo.CurrentCulture);
                        todayFirstField = DateTime.Now.Day.ToString(CultureInfo.CurrentCulture);
                    }
                    else if (patterns[0].ToUpper(CultureInfo.CurrentCulture).Contains('Y'))
                    {
                        firstField = years.ToString(CultureInfo.CurrentCulture);
                        todayFirstField = DateTime.Now.Year.ToString(CultureInfo.CurrentCulture);
                    }


                    if (patterns[1].ToUpper(CultureInfo.CurrentCulture).Contains('M'))
                    {
                        secondField = months.ToString(CultureInfo.CurrentCulture);
                        todaySecondField = DateTime.Now.Month.ToString(CultureInfo.CurrentCulture);
                    }
                    else if (patterns[1].ToUpper(CultureInfo.CurrentCulture).Contains('D'))
                    {
                        secondField = days.ToString(CultureInfo.CurrentCulture);
                        todaySecondField = DateTime.Now.Day.ToString(CultureInfo.CurrentCulture);
                    }
                    else if (patterns[1].ToUpper(CultureInfo.CurrentCulture).Contains('Y'))
                    {
                        secondField = years.ToString(CultureInfo.CurrentCulture);
                        todaySecondField = DateTime.Now.Year.ToString(CultureInfo.CurrentCulture);
                    }


                    if (patterns[2].ToUpper(CultureInfo.CurrentCulture).Contains('M'))
                    {
                        thirdField = months.ToString(CultureInfo.CurrentCulture);
                        todayThirdField = DateTime.Now.Month.ToString(CultureInfo.CurrentCulture);

                    }
                    else if (patterns[2].ToUpper(CultureInfo.CurrentCulture).Contains('D'))
                    {
                        thirdField = days.ToString(CultureInfo.CurrentCulture);
                        todayThirdField = DateTime.Now.Day.ToString(CultureInfo.CurrentCulture);

                    }
                    else if (patterns[2].ToUpper(CultureInfo.CurrentCulture).Contains('Y'))
                    {
                        thirdField = years.ToString(CultureInfo.CurrentCulture);
                        todayThirdField = DateTime.Now.Year.ToString(CultureInfo.CurrentCulture);

                    }
                }
                catch (IndexOutOfRangeException)
                {
                    Console.WriteLine("Failed to schedule shutdown due to unrecognized Date format");
                    WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Failed to schedule shutdown due to unrecognized Date format");
                    return false;
                }



                // Both branches join the fields with '/' and append the time, adding AM or PM only
                // in the 12-hour case; for example pattern "M/d/yyyy" with -m 9 -d 5 -y 2011 -c
                // 1:00 PM gives "9/5/2011 1:00 PM".
                if (times.Length == 2 && !amPm.ToUpper(CultureInfo.CurrentCulture).Equals("NONE"))
                {
                    try
                    {
                        // A date the culture cannot parse ends in FormatException and invalid
                        // input; InputTime then keeps its default value, and the comparisons below
                        // are skipped because they require valid input.
                        Config.InputTime = DateTime.Parse(firstField + "/" + secondField + "/" + thirdField + " " + times[0] + ":" + times[1] + " " + amPm, CultureInfo.CurrentCulture);
                    }
                    catch (FormatException)
                    {
                        Console.WriteLine("Invalid Input for date and time.  Please verify your input for -m, -d, -y, -c");
                        WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Date/Time was not recognized.");
                        bInvalidInput = true;
                    }
                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: " + Config.InputTime.ToString());
                }
                else if (times.Length == 2 && amPm.ToUpper(CultureInfo.CurrentCulture).Equals("NONE"))
                {
                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Date inputted " + firstField + "/" + secondField + "/" + thirdField + " " + times[0] + ":" + times[1]);
                    try
                    {
                        Config.InputTime = DateTime.Parse(firstField + "/" + secondField + "/" + thirdField + " " + times[0] + ":" + times[1], CultureInfo.CurrentCulture);
                    }
                    catch (FormatException)
                    {
                        Console.WriteLine("Invalid Input for date and time.  Please verify your input for -m, -d, -y, -c");
                        WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Date/Time was not recognized.");
                        bInvalidInput = true;
                    }
                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: " + Config.InputTime.ToString());
                }

                // Compare(Now, InputTime) is negative when the requested time is still ahead, zero
                // when it equals the current moment and positive when it has passed.
                int timeDiffernce = DateTime.Compare(System.DateTime.Now, Config.InputTime);
                if (timeDiffernce < 0 && !bInvalidInput)
                {
                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Input Time is later than current date/time so no change is made");
                    bDSpecified = true;
                }
                else if (timeDiffernce == 0 && !bInvalidInput)
                {
                    //updating time to tomorrow
                    Config.InputTime = Config.InputTime.AddDays(1);
                    // An exact tie is moved to the same time on the next day and counts as a
                    // passed date.
                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Input Time is exactly equal to current date/time so updating to next day");
                    bDatePassed = true;
                    bDSpecified = true;
                }
                else if (timeDiffernce > 0 && !bInvalidInput)
                {
                    // When the date has passed, the same clock time is tried on today's date,
                    // built from the today fields in the same culture order. For example, now 5
                    // Sep 14:00 and input 1 Sep 13:00 gives 5 Sep 13:00, which is still past, so
                    // it becomes 6 Sep 13:00 below.
                    if (times.Length == 2 && !amPm.ToUpper(CultureInfo.CurrentCulture).Equals("NONE"))
                    {
                        Config.InputTime = DateTime.Parse(todayFirstField + "/" + todaySecondField + "/" + todayThirdField + " " + times[0] + ":" + times[1] + " " + amPm, CultureInfo.CurrentCulture);
                    }
                    else if (times.Length == 2 && amPm.ToUpper(CultureInfo.CurrentCulture).Equals("NONE"))
                    {
                        Config.InputTime = DateTime.Parse(todayFirstField + "/" + todaySecondField + "/" + todayThirdField + " " + times[0] + ":" + times[1], CultureInfo.CurrentCulture);
                    }

                    // Re-compares against the current time using today's date with the requested
                    // clock time.
                    timeDiffernce = DateTime.Compare(System.DateTime.Now, Config.InputTime);

                    if (timeDiffernce < 0)
                    {
                        // Today's time is still ahead, so the schedule stays on today.
                        WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Input Time is later than current date/time so no change is made but input time updated to current date/time");
                    }
                    else
                    {
                        //we are already past the time so we should go with the next day
                        Config.InputTime = Config.InputTime.AddDays(1);
                        // Today's time has also passed, so the schedule moves one day forward.
                        WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Input Time is earlier than current date/time so updating to 1 day");
                    }
                    // Any passed date counts, even when today's time is still ahead, so a
                    // single-occurrence request for an old date is rejected further down while a
                    // recurring one keeps the moved date.
                    bDatePassed = true;
                    bDSpecified = true;
                }
            }
            else if (bDelete)
            {
                // -del allows only -s and -a: any -p, -d, -m, -y, -c, -t or -o switch is rejected.
                // bTLSSet is not in this list because it is required.
                if (bPSpecified || bDSpecified || bMonth || bYear || bTimeSpecified || bSubMin || bOSpecified)
                {
                    Console.WriteLine("Too many switches for -del.  Please verify your input for -del -s.  If using Digest use -a switch.");
                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Too many inputs for -del.  Need input for -s and possible -a");
                    bInvalidInput = true;
                }
                else if (bTLSSet)
                {
                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: -del has switches -s and optional -a");
                    // Config.Delete is set only here, so Main's delete path runs only after these
                    // checks pass.
                    Config.Delete = true;
                }
                else
                {
                    // The message names -o, but only -s is tested in this branch.
                    Console.WriteLine("Missing information for -del.  Please verify your input for -del -o -s.  If using Digest use -a switch.");
                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Missing information for -del.  Need input for -o -s and possible -a");
                    bInvalidInput = true;
                }
            }
            else
            {
                // Without -del, month, day, year and time are all required, for power off as well
                // as for power on.
                Console.WriteLine("Missing information for date and time.  Please verify your input for -m, -d, -y, -c");
                WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Date/Time was not recognized.");
                bInvalidInput = true;
            }


            //Check for shutdown time notifications, default to 1 minute
            if (!bDelete && !bSubMin && Config.PowerStatus.Equals(0))
            {
                // Power off defaults the Turnoff.exe argument to 1 when -t was not given; power on
                // leaves it unused.
                Config.ShutdownTime = 1;
            }

            //Need to pass None for Non-Digest
            if (!bAMTUser)
            {
                // Blank credentials make GetAMTVersion choose Kerberos instead of Digest.
                Config.UserName = string.Empty;
                Config.Password = string.Empty;
            }



            //Sanity Check on input
            if (!bDelete)
            {
                // Power on needs -p, -o and -s; power off needs only -p and -o because -p 0
                // already marked TLS as set. With PowerStatus 5 neither check applies.
                if (Config.PowerStatus.Equals(1) && !(bPSpecified && bOSpecified && bTLSSet))
                {
                    Console.WriteLine("Missing information.  When using Power on, make sure -p -o -s are used");
                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Not all required input was inputted.");
                    bInvalidInput = true;
                }

                if (Config.PowerStatus.Equals(0) && !(bPSpecified && bOSpecified))
                {
                    Console.WriteLine("Missing information.  When using Power off, make sure -p -o are used");
                    WriteLog(System.DateTime.Now.ToString() + " - ParseInput: Not all required input was inputted.");
                    bInvalidInput = true;
                }
            }
            // Every error above sets bInvalidInput and falls through to here, so the usage text is
            // printed once however many switches were wrong.
            if (bInvalidInput)
            {
                Console.WriteLine("");
                Console.WriteLine("Usage: PowerMgmt.exe -p [1|0] -m month -d day -y year -c time -o [0:1] -s [0|1] [-t time] [-a username password] [-del].");
                Console.WriteLine("");
                Console.WriteLine("-p 1             Schedules power on");
                Console.WriteLine("-p 0             Schedules power off");
                Console.WriteLine("-m month         Month used for scheduling.  i.e. -m 9 for September");
                Console.WriteLine("-d day           Day used for scheduling i.e. -d 5 for the 5th");
                Console.WriteLine("-y year          Year used for scheduling. i.e. -y 2011. Year 2011.");
                Console.WriteLine("-c time          Time used for scheduling use 24 hour (13:00) or");
                Console.WriteLine("                 standard time HH:MM AM/PM i.e. 1:00 PM");
                Console.WriteLine("-o 0             Single Occurrence");
                Console.WriteLine("-o 1             Reoccurring Occurrence");
                Console.WriteLine("-s 0             Connect to AMT using Non-TLS");
                Console.WriteLine("-s 1             Connection to AMT using TLS");
                Console.WriteLine("                 -s is not needed for power off");
                Console.WriteLine("-t min           Time to initiate shutdown, defaults to 1 minute. (optional)");
                Console.WriteLine("-a admin pwd     If using Digest, include AMT user name and password. If using Kerberos, do not use this parameter.");
                Console.WriteLine("                 -a is not needed for power off");
                Console.WriteLine("-del             Deletes all alarm clocks. Requires -s and optionally -a");

                return false;
            }

            // Checked only after the invalid-input return, so it fires on otherwise valid input; a
            // recurring schedule is allowed to keep the moved date.
            if (Config.Reoccurance.Equals(0) && bDatePassed.Equals(true))
            {
                Console.WriteLine("");
                WriteLog(System.DateTime.Now.ToString() + " - ParseInput:  Single occurrence found but date and time have already passed.");
                // Unlike other messages in this method, the timestamped log text is also printed
                // to the console.
                Console.WriteLine(System.DateTime.Now.ToString() + " - ParseInput:  Single occurrence found but date and time have already passed.");
                Console.WriteLine("");

                Console.WriteLine("Usage: PowerMgmt.exe -p [1|0] -m month -d day -y year -c time -o [0:1] -s [0|1] [-t time] [-a username password][-del].");
                Console.WriteLine("");
                Console.WriteLine("-p 1             Schedules power on");
                Console.WriteLine("-p 0             Schedules power off");
                Console.WriteLine("-m month         Month used for scheduling.  i.e. -m 9 for September");
                Console.WriteLine("-d day           Day used for scheduling i.e. -d 5 for the 5th");
                Console.WriteLine("-y year          Year used for scheduling. i.e. -y 2011. Year 2011.");
                Console.WriteLine("-c time          Time used for scheduling use 24 hour (13:00) or");
                Console.WriteLine("                 standard time HH:MM AM/PM i.e. 1:00 PM");
                Console.WriteLine("-o 0             Single Occurrence");
                Console.WriteLine("-o 1             Reoccurring Occurrence");
                Console.WriteLine("-s 0             Connect to AMT using Non-TLS");
                Console.WriteLine("-s 1             Connection to AMT using TLS");
                Console.WriteLine("                 -s is not needed for power off");
                Console.WriteLine("-t min           Time to initiate shutdown, defaults to 1 minute. (optional)");
                Console.WriteLine("-a admin pwd     If using Digest, include AMT user name and password. If using Kerberos, do not use this parameter.");
                Console.WriteLine("                 -a is not needed for power off");
                Console.WriteLine("-del             Deletes all alarm clocks. Requires -s and optionally -a");

                return false;
            }

            // On success Config holds the action, time, occurrence, TLS choice, shutdown argument
            // and credentials that Main passes on.
            return true;

        }

        /// <summary>
        /// Verifies the files the chosen action loads or schedules, before any of them is used: the
        /// AMT libraries in the startup folder for power on and Turnoff.exe for power off;
        /// PowerStatus 5 checks nothing.
        /// </summary>
        private static bool CheckDigitalSignatures()
        {
            // Starts true and is cleared by any failed file; the checks do not stop at the first
            // failure, so each failing file gets its own log line.
            bool digitalSign = true;



            //check for possible dll inject
            if (Config.PowerStatus.Equals(1))
            {
                // Paths are built from the application's startup folder, the same folder the
                // scheduled tasks later point at.
                if (!DigitalCheck.WinTrust.WinVerifyTrust(System.IO.Path.Combine(Application.StartupPath, "CIMFramework.dll")))
                {
                    WriteLog(System.DateTime.Now.ToString() + " - CheckDigitalSignature: CIMFramework.dll has signing or verfication issues");
                    digitalSign = false;
                }
                if (!DigitalCheck.WinTrust.WinVerifyTrust(System.IO.Path.Combine(Application.StartupPath, "CIMFrameworkUntyped.dll")))
                {
                    WriteLog(System.DateTime.Now.ToString() + " - CheckDigitalSignature: CIMFrameworkUntyped.dll has signing or verfication issues");
                    digitalSign = false;
                }
                if (!DigitalCheck.WinTrust.WinVerifyTrust(System.IO.Path.Combine(Application.StartupPath, "DotNetWSManClient.dll")))
                {
                    WriteLog(System.DateTime.Now.ToString() + " - CheckDigitalSignature: DotNetWSManClient.dll has signing or verfication issues");
                    digitalSign = false;
                }
                if (!DigitalCheck.WinTrust.WinVerifyTrust(System.IO.Path.Combine(Application.StartupPath, "HLAPI.dll")))
                {
                    WriteLog(System.DateTime.Now.ToString() + " - CheckDigitalSignature: HLAPI.dll has signing or verfication issues");
                    digitalSign = false;
                }
                if (!DigitalCheck.WinTrust.WinVerifyTrust(System.IO.Path.Combine(Application.StartupPath, "IWSManClient.dll")))
                {
                    WriteLog(System.DateTime.Now.ToString() + " - CheckDigitalSignature: IWSManClient.dll has signing or verfication issues");
                    digitalSign = false;
                }
                if (!DigitalCheck.WinTrust.WinVerifyTrust(System.IO.Path.Combine(Application.StartupPath, "Intel.Wsman.Scripting.dll")))
                {
                    WriteLog(System.DateTime.Now.ToString() + " - CheckDigitalSignature: Intel.Wsman.Scripting.dll has signing or verfication issues");
                    digitalSign = false;
                }
            }
            else if (Config.PowerStatus.Equals(0))
            {
                // Turnoff.exe is the program the scheduled tasks in Shutdown run.
                if (!DigitalCheck.WinTrust.WinVerifyTrust(System.IO.Path.Combine(Application.StartupPath, "Turnoff.exe")))
                {
                    WriteLog(System.DateTime.Now.ToString() + " - CheckDigitalSignature: Turnoff.exe has signing or verfication issues");
                    digitalSign = false;
                }
            }

            if (digitalSign)
            {
                WriteLog(System.DateTime.Now.ToString() + " - CheckDigitalSignature: All files passed verification");
            }
            else
            {
                // Only a generic console message is printed; the failing file names are in the
                // log, and Main returns 1.
                Console.WriteLine("Issues found with digital verification on files");
            }

            return digitalSign;
        }

        private static string GetAMTVersion()
        {
            #region Get AMT Version
            // Builds the connection from the options and creates the AMT instance. The four
            // branches differ only in authentication, Kerberos when the user name is empty and
            // Digest otherwise, and in the TLS flag taken from TLSSetting.
            try
            {


                // ComputerName is the DNS host name resolved in Main, so the connection targets
                // the local machine by that name.
                WriteLog(System.DateTime.Now.ToString() + " - AMTVersion: Begin Connection to " + Config.ComputerName);

                //Connect based on Switches
                if (String.IsNullOrEmpty(Config.UserName))
                {
                    if (Config.TLSSetting.Equals(1))
                    {
                        // Kerberos with TLS: user and password are passed as empty strings and the
                        // TLS flag is true.
                        ci = new ConnectionInfoEX(Config.ComputerName,
                        String.Empty, // No Username
                        String.Empty, // No Password.  Using Kerberos
                        true,
                        String.Empty,
                        ConnectionInfoEX.AuthMethod.Kerberos,
                        null,
                        null,
                        null);

                        WriteLog(System.DateTime.Now.ToString() + " - AMTVersion: Using Kerberos with TLS");
                    }
                    else
                    {
                        // Kerberos without TLS: the same arguments with the TLS flag false.
                        ci = new ConnectionInfoEX(Config.ComputerName,
                        String.Empty, // No Username
                        String.Empty, // No Password.  Using Kerberos
                        false,
                        String.Empty,
                        ConnectionInfoEX.AuthMethod.Kerberos,
                        null,
                        null,
                        null);

                        WriteLog(System.DateTime.Now.ToString() + " - AMTVersion: Using Kerberos with nontls");
                    }


                }
                else
                {
                    if (Config.TLSSetting.Equals(1))
                    {

                        // Digest with TLS: the name and password from -a are passed with the TLS
                        // flag true.
                        ci = new ConnectionInfoEX(Config.ComputerName,
                        Config.UserName,
                        Config.Password,
                        true, // Use TLS
                        String.Empty,
                        ConnectionInfoEX.AuthMethod.Digest,
                        null,
                        null,
                        null);

                        WriteLog(System.DateTime.Now.ToString() + " - AMTVersion: Using Digest with TLS");
                    }
                    else
                    {
                        // Digest without TLS: the same credentials with the TLS flag false.
                        ci = new ConnectionInfoEX(Config.ComputerName,
                        Config.UserName,
                        Config.Password,
                        false,
                        String.Empty,
                        ConnectionInfoEX.AuthMethod.Digest,
                        null,
                        null,
                        null);

                        WriteLog(System.DateTime.Now.ToString() + " - AMTVersion: Using Digest with NonTLS");
                    }

                }
                // CreateEX connects with ci and stores the result in the static amt field that
                // later steps use.
                amt = AMTInstanceFactory.CreateEX(ci);

            }
            catch (ManageabilityException ex)
            {
                // A ManageabilityException returns null, which Main treats as failure; amt is not
                // used afterwards on that path.
                Console.WriteLine("Failed to get AMT version " + ex.Message);
                WriteLog(System.DateTime.Now.ToString() + " - AMTVersion: Failed getting AMT version with " + ex.Message);
                return null;

            }

            // The version text is Major.Minor, for example major 7 and minor 0 give "7.0", which
            // CheckVersion later compares as a decimal.
            WriteLog(System.DateTime.Now.ToString() + " - AMTVersion: " + amt.MajorVersion.ToString(CultureInfo.CurrentCulture) + "." + amt.MinorVersion.ToString(CultureInfo.CurrentCulture));
            return amt.MajorVersion.ToString(CultureInfo.CurrentCulture) + "." + amt.MinorVersion.ToString(CultureInfo.CurrentCulture);
         
            #endregion

        }

        private static bool CheckAMTOSTime()
        {
            // Reads the AMT network time and decides whether the AMT clock keeps local time or
            // UTC; in the UTC case it shifts Config.InputTime by the AMT-to-UTC gap, so the alarm
            // that PowerOn sends lands on the intended moment.
            WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Begin");
            DateTime AMT;
            #region Get AMT Time
            try
            {
                // Uses the static amt from GetAMTVersion; failure to read the clock returns false
                // and stops power on.
                AMT = amt.TimeSynchronization.GetNetworkTime();
                WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Successfully able to get AMT Time with AMT time as " + AMT.ToString(CultureInfo.CurrentCulture));
            }
            catch (ManageabilityException ex)
            {
                Console.WriteLine("Unable to get AMT network time.");
                WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Getting Intel AMT network time failed with " + ex.Message);
                return false;
            }
            #endregion

            // Determine time difference between system PC and Intel ME
            DateTime PC = System.DateTime.Now;
            // UTC now is taken right after local now, and both are compared to the same AMT
            // reading.
            DateTime CurrUniversalTime = DateTime.Now.ToUniversalTime();
            WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Real OS time is " + PC.ToString(CultureInfo.CurrentCulture));
            // Negative means AMT is behind local time, zero means equal and positive means AMT is
            // ahead.
            int timeDifference = DateTime.Compare(AMT, PC);

            // Assumes UTC until the AMT clock proves close to local time below.
            Config.Setuniversaltime = true;
            
            if (timeDifference < 0)
            {
                // AMT behind local time: the gap is local minus AMT, so the span is positive.
                TimeSpan difference = PC.Subtract(AMT);
                WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: AMT Time spans OS time by " + difference);

                // Hours and Minutes are components of the TimeSpan, not totals. For example, a gap
                // of 5:00:30 has Hours 5 and keeps UTC mode, while 0:00:40 has Minutes 0, below
                // DelayTime 1, so local time is used.
                if (difference.Hours > 0)
                {
                    //Go to Universal
                    WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time is more than a minute so will try again after changing to universal time");
                }
                else if (difference.Minutes < DelayTime)
                {
                    //Close time don't add more time to delay
                    WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time is close by 1 minute no delay added.  AMT time is : " + AMT.ToString() + " and OS time is " + PC.ToString());
                    // Clocks within a minute: AMT is taken to keep local time, so PowerOn sends
                    // local time and InputTime is not shifted.
                    Config.Setuniversaltime = false;
                }
                else
                {
                    WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time is more than a minute so will try again after changing to universal time");
                }


            }
            else if (timeDifference == 0)
            {
                //times are equal...continue
                WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time matches AMT and OS time.  AMT time is : " + AMT.ToString() + " and OS time is " + PC.ToString());
                // Identical readings also select local time.
                Config.Setuniversaltime = false;
            }
            else
            {
                //we need to wait
                TimeSpan difference = AMT.Subtract(PC);
                // AMT ahead of local time: the same rule applies with the gap measured the other
                // way.
                WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: AMT Time is later than OS time by " + difference);

                if (difference.Hours > 0)
                {
                    //Go to Universal
                    WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time is more than a minute so will try again after changing to universal time");
                }
                else if (difference.Minutes < DelayTime)
                {
                    //Close time don't add more time to delay
                    WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time is close by 1 minute no delay added.  AMT time is : " + AMT.ToString() + " and OS time is " + PC.ToString());
                    // Within a minute on this side too, so local time is used.
                    Config.Setuniversaltime = false;
                }
                else
                {
                    WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time is more than a minute so will try again after changing to universal time");
                }

            }

            // In UTC mode the AMT clock is compared to UTC now, and any gap of a minute or more is
            // applied to InputTime.
            if (Config.Setuniversaltime)
            {
                WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: OS time in Universal time is " + CurrUniversalTime.ToString(CultureInfo.CurrentCulture));
                WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Comparing AMT time to OS Universal time to determine offset");

                // Negative means AMT is behind UTC, zero equal, positive ahead.
                int differenceInTime = DateTime.Compare(AMT, CurrUniversalTime);
                #region Change Alarm Time to Match AMT
                if (differenceInTime < 0)
                {
                    //AMT is earlier than OS
                    TimeSpan difference = CurrUniversalTime.Subtract(AMT);
                    // AMT behind UTC: InputTime moves earlier by the gap; for example AMT 17:57
                    // with UTC 18:00 gives a 3-minute gap and moves a 07:00 request to 06:57.
                    WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: AMT Time is earlier than OS Universal time by " + difference);

                    if (difference.Hours > 0)
                    {
                        // The hour-or-more case applies the full span, minutes and seconds
                        // included.
                        WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time is more than a minute so change schedule to reflect AMT and OS time delay.  AMT time is : " + AMT.ToString() + " and OS Universal time is " + CurrUniversalTime.ToString());
                        //Go to Universal
                        Config.InputTime = Config.InputTime.Subtract(difference);
                    }
                    else if (difference.Minutes < DelayTime)
                    {
                        //Close time don't add more time to delay
                        WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time is close by 1 minute no delay added.  AMT time is : " + AMT.ToString() + " and OS Universal time is " + CurrUniversalTime.ToString());
                    }
                    else
                    {
                        WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time is more than a minute so change schedule to reflect AMT and OS time delay.  AMT time is : " + AMT.ToString() + " and OS Universal time is " + CurrUniversalTime.ToString());
                        // Gaps of one to fifty-nine minutes are applied the same way; only gaps
                        // under a minute are ignored.
                        Config.InputTime = Config.InputTime.Subtract(difference);
                    }

                }
                else if (differenceInTime == 0)
                {
                    //at the same time so notify and continue
                    WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time matches AMT and OS Universal time.  AMT time is : " + AMT.ToString() + " and OS Universal time is " + CurrUniversalTime.ToString());
                }
                else
                {
                    //AMT time is later than OS
                    TimeSpan difference = AMT.Subtract(CurrUniversalTime);
                    // AMT ahead of UTC: InputTime moves later by the gap; for example AMT 18:05
                    // with UTC 18:00 moves 07:00 to 07:05.
                    WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: AMT Time is later than OS Universal time by " + difference);

                    if (difference.Hours > 0)
                    {
                        WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time is more than a minute so change schedule to reflect AMT and OS Universal time delay.  AMT time is : " + AMT.ToString() + " and OS Universal time is " + CurrUniversalTime.ToString());
                        //Go to Universal
                        Config.InputTime = Config.InputTime.Add(difference);
                    }
                    else if (difference.Minutes < DelayTime)
                    {
                        //Close time don't add more time to delay
                        WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time is close by 1 minute no delay added.  AMT time is : " + AMT.ToString() + " and OS Universal time is " + CurrUniversalTime.ToString());
                    }
                    else
                    {
                        WriteLog(System.DateTime.Now.ToString() + " - Checking OS/AMT Time: Time is more than a minute so change schedule to reflect AMT and OS Universal time delay.  AMT time is : " + AMT.ToString() + " and OS Universal time is " + CurrUniversalTime.ToString());
                        // Same shift for gaps between one minute and one hour.
                        Config.InputTime = Config.InputTime.Add(difference);
                    }
                }
                #endregion
            }


            // Once the AMT time was read this returns true; the result only reports the read
            // failure.
            return true;
        }

        private static bool CheckVersion(string version)
        {
            // Compares Config.AMTVersion with the required version as decimals and accepts equal
            // or higher; for example "7.0" against "6.1" passes, while "6.0" fails.
            WriteLog(System.DateTime.Now.ToString() + " - Checking Version: Begin");
            // The required version is parsed before the try, so only parse errors of the stored
            // AMT version are caught below.
            decimal dVersion = decimal.Parse(version, CultureInfo.CurrentCulture);
            try
            {
                // Parsed with the current culture, like the required version, so both strings are
                // read the same way.
                decimal dAMTVersion = decimal.Parse(Config.AMTVersion, CultureInfo.CurrentCulture);
                if (dAMTVersion >= dVersion)
                {
                    WriteLog(System.DateTime.Now.ToString() + " - Checking Version: Correct version found");
                    return true;
                }

                // The message names 6.1 directly, so calling this with another version would still
                // print 6.1.
                Console.WriteLine("Unsupported Version of AMT.  Must be AMT 6.1 or higher.");
                WriteLog(System.DateTime.Now.ToString() + " - Checking Version: Wrong version found");
                return false;
                
            }
            catch (FormatException )
            {
                Console.WriteLine("Unable to determine AMT version");
                WriteLog(System.DateTime.Now.ToString() + " - Checking Version: unable to verify version with error ");
                return false;
            }
            catch (OverflowException )
            {
                Console.Write("Unable to determine AMT version");
                WriteLog(System.DateTime.Now.ToString() + " - Checking Version: unable to verify version with error ");
                return false;
            }
        }

        private static bool DeleteAlarm()
        {
            string alarm;
            string interval;
            // Logs the current alarm time and interval, then removes all alarms. Unlike PowerOn, a
            // failed delete returns false here, and the log lines carry the PowerOn prefix.
            WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Begin");

            // Requires AMT 6.1 or later before the alarm clock is touched.
            if (CheckVersion("6.1"))
            {
                #region Get Alarm Clock Settings
                try
                {
                    AlarmClockSettings alarmSettings;

                    // The settings are read only for the log; a ManageabilityException here stops
                    // the method before anything is deleted.
                    alarmSettings = amt.AlarmClock.GetAlarmClockSettings();

                    // DateTime.MinValue is taken as no alarm set and logged as "N/A".
                    if (alarmSettings.NextAlarmTime != DateTime.MinValue)
                    {
                        alarm = alarmSettings.NextAlarmTime.ToString();
                    }
                    else
                    {
                        alarm = "N/A";
                    }

                    // Setuniversaltime is still false on the delete path, so the plain message is
                    // written.
                    if (Config.Setuniversaltime)
                    {
                        WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Current Alarm time in universal time is set to " + alarm + " but will be deleted");
                    }
                    else
                    {
                        WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Current Alarm time is set to " + alarm + " but will be deleted");
                    }

                    // A null interval is logged as a placeholder instead of being formatted.
                    if (alarmSettings.AlarmInterval != null)
                    {
                        interval = alarmSettings.AlarmInterval.ToString();
                    }
                    else
                    {
                        interval = "N\\A";
                    }

                    WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Alarm Interval is " + interval);


                }
                catch (ManageabilityException ex)
                {
                    Console.WriteLine("Failed to get Alarm Clock Settings " + ex.Message);
                    WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Getting Alarm Clock Settings Failed with " + ex.Message);
                    return false;

                }

                #endregion

                #region Delete Alarm Sequence
                try
                {
                    WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Disabling Alarm Clock");
                    // Removes every alarm on the AMT side; success is reported on the console.
                    amt.AlarmClock.DeleteAllAlarms();
                    WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Disabling Alarm Clock Success");
                    Console.WriteLine("Successfully deleted all alarm clocks");
                }
                catch (ManageabilityException ex)
                {
                    Console.WriteLine("Failed to disable alarm clock");
                    WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Failed to disable the alarm clock with " + ex.Message);
                    return false;
                }
                #endregion
            }
            else
            {
                Console.WriteLine("Unsupport AMT version found.  Must be 6.1 or higher.");
                WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Non-supported AMT Version found");
                return false;

            }
            return true;
        }

        private static bool PowerOn()
        {
            string alarm;
            string interval;
            // Sets a new AMT alarm from Config.InputTime after clearing existing ones; the
            // settings read first only feed the log, but a failure to read them aborts before any
            // change.
            WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Begin");

            // Same 6.1 minimum as DeleteAlarm; Config.AMTVersion was filled by GetAMTVersion in
            // Main.
            if (CheckVersion("6.1"))
            {


                #region Get Alarm Clock Settings
                try
                {
                    AlarmClockSettings alarmSettings;

                    // Needs the amt instance from GetAMTVersion and runs after CheckAMTOSTime, so
                    // Setuniversaltime is already decided.
                    alarmSettings = amt.AlarmClock.GetAlarmClockSettings();

                    if (alarmSettings.NextAlarmTime != DateTime.MinValue)
                    {
                        alarm = alarmSettings.NextAlarmTime.ToString();
                    }
                    else
                    {
                        alarm = "N/A";
                    }

                    if (Config.Setuniversaltime)
                    {
                        WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Current Alarm time in universal time is set to " + alarm + " but will be deleted to schedule new alarm inputted");
                    }
                    else
                    {
                        WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Current Alarm time is set to " + alarm + " but will be deleted to schedule new alarm inputted");

                    }

                    if (alarmSettings.AlarmInterval != null)
                    {
                        interval = alarmSettings.AlarmInterval.ToString();
                    }
                    else
                    {
                        interval = "N\\A";
                    }

                    WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Alarm Interval is " + interval);


                }
                catch (ManageabilityException ex)
                {
                    Console.WriteLine("Failed to get Alarm Clock Settings " + ex.Message);
                    WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Getting Alarm Clock Settings Failed with " + ex.Message);
                    return false;

                }

                #endregion

                #region Delete Alarm Sequence
                try
                {
                    WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Disabling Alarm Clock");
                    // A failed delete is only logged and printed; the method goes on to set the
                    // new alarm.
                    amt.AlarmClock.DeleteAllAlarms();
                    WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Disabling Alarm Clock Success");
                }
                catch (ManageabilityException ex)
                {
                    Console.WriteLine("Failed to disable alarm clock");
                    WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Failed to disable the alarm clock with " + ex.Message);
                }
                #endregion

                #region Set Alarm Clock Sequence
                try
                {
                    // Splits InputTime into parts and rebuilds a DateTime from them below; the
                    // rebuilt value has unspecified kind, which ToUniversalTime treats as local
                    // time.
                    int month = Config.InputTime.Month;
                    int day = Config.InputTime.Day;
                    int year = Config.InputTime.Year;
                    string minute = Config.InputTime.TimeOfDay.Minutes.ToString(CultureInfo.CurrentCulture);

                    // The zero padding only affects the log text; the minute is converted back to
                    // an integer before the alarm is built, so "05" becomes 5.
                    if (Convert.ToInt16(minute, CultureInfo.CurrentCulture) < 10)
                    {
                        minute = "0" + minute;
                    }

                    if (Config.Setuniversaltime)
                    {
                        WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Config InputTime in universal time is " + Config.InputTime.ToUniversalTime().ToString(CultureInfo.CurrentCulture));
                        // The log appends ":0" and the seconds, which reads as two digits only
                        // while the seconds are below 10.
                        WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Alarm Clock settings before universal time conversion in 24 hour format " + month.ToString(CultureInfo.CurrentCulture) + "/" + day.ToString(CultureInfo.CurrentCulture) + "/" + year.ToString(CultureInfo.CurrentCulture) + " " + Config.InputTime.Hour + ":" + minute + ":0" + Config.InputTime.Second + "\t");
                    }
                    else
                    {
                        WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Config InputTime is " + Config.InputTime.ToString(CultureInfo.CurrentCulture));
                        WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Setting Alarm Clock based on OS format to  " + month.ToString(CultureInfo.CurrentCulture) + "/" + day.ToString(CultureInfo.CurrentCulture) + "/" + year.ToString(CultureInfo.CurrentCulture) + " " + Config.InputTime.Hour + ":" + minute + ":0" + Config.InputTime.Second + "\t");
                    }

                    // Reoccurance 0 sets a single alarm; 1 sets a recurring alarm with
                    // AlarmInterval(1, 0, 0) as the interval.
                    if (Config.Reoccurance.Equals(0))
                    {
                        WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Scheduling single alarm clock");

                        if (Config.Setuniversaltime)
                        {
                            // In UTC mode the local time is converted before sending; for example
                            // 07:00 local in a UTC-5 zone is sent as 12:00.
                            amt.AlarmClock.SetSingleAlarm(new DateTime(year, month, day, Config.InputTime.Hour, Convert.ToInt32(minute, CultureInfo.CurrentCulture), Config.InputTime.Second).ToUniversalTime());
                        }
                        else
                        {

                            // In local mode the rebuilt time is sent unchanged.
                            amt.AlarmClock.SetSingleAlarm(new DateTime(year, month, day, Config.InputTime.Hour, Convert.ToInt32(minute, CultureInfo.CurrentCulture), Config.InputTime.Second));
                        }
                        WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Successfully scheduled single alarm clock");
                        Console.WriteLine("Successfuly scheduled single alarm clock");
                    }
                    else
                    {
                        WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Scheduling reoccurring alarm clock");

                        if (Config.Setuniversaltime)
                        {
                            // The recurring alarm uses the same UTC conversion as the single one.
                            amt.AlarmClock.SetRecurringAlarm(new DateTime(year, month, day, Config.InputTime.Hour, Convert.ToInt32(minute, CultureInfo.CurrentCulture), Config.InputTime.Second).ToUniversalTime(), new AlarmInterval(1, 0, 0));
                        }
                        else
                        {
                            amt.AlarmClock.SetRecurringAlarm(new DateTime(year, month, day, Config.InputTime.Hour, Convert.ToInt32(minute, CultureInfo.CurrentCulture), Config.InputTime.Second), new AlarmInterval(1, 0, 0));
                        }
                        WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Successfully scheduled reoccurring alarm clock");

                        Console.WriteLine("Successfuly scheduled reoccurring alarm clock");
                    }
                }
                catch (ManageabilityException ex)
                {
                    // A failure to set the alarm prints and logs the reason and returns false.
                    Console.WriteLine(DateTime.Now.ToString() + " - PowerOn: Failed to set Alarm Clock with " + ex.Message);
                    WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Failed to set Alarm Clock with " + ex.Message);
                    return false;
                }
                #endregion
            }
            else
            {
                Console.WriteLine("Unsupport AMT version found.  Must be 6.1 or higher.");
                WriteLog(System.DateTime.Now.ToString() + " - PowerOn: Non-supported AMT Version found");
                return false;

            }

            return true;
        }

        private static bool Shutdown()
        {
            #region Local variables
            string hour;
            string minute;
            string cleanMonth;
            string cleanDay;
            #endregion

            // Creates Windows scheduled tasks that run Turnoff.exe at the time in
            // Config.InputTime: two weekly tasks for a repeating shutdown or two one-time tasks
            // otherwise, each created with up to six attempts.
            WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Begin");

            // Hour, minute, month and day become two-digit strings for the Schtasks arguments; for
            // example 7:03 on 5 Sep gives "07", "03", "09" and "05".
            hour = Config.InputTime.TimeOfDay.Hours.ToString(CultureInfo.CurrentCulture); //only take hour portion of date/time and convert to string

            if (Convert.ToInt16(hour, CultureInfo.CurrentCulture) < 10)
            {
                hour = "0" + hour;
            }

            minute = Config.InputTime.TimeOfDay.Minutes.ToString(CultureInfo.CurrentCulture); //only take minute portion of date/time and convert to string

            if (Convert.ToInt16(minute, CultureInfo.CurrentCulture) < 10)
            {
                minute = "0" + minute;
            }

            cleanMonth = Config.InputTime.Month.ToString(CultureInfo.CurrentCulture); //only take month portion of date/time and convert to string

            if (Convert.ToInt16(cleanMonth, CultureInfo.CurrentCulture) < 10)
            {
                cleanMonth = "0" + cleanMonth;
            }

            cleanDay = Config.InputTime.Day.ToString(CultureInfo.CurrentCulture); //only take day portion of date/time and convert to string

            if (Convert.ToInt16(cleanDay, CultureInfo.CurrentCulture) < 10)
            {
                cleanDay = "0" + cleanDay;
            }

            //Clear Previous Scheduled Tasks
            try
            {
                WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Deleting any previous scheduled tasks for Shutdown");
                // Old tasks are removed first, so only the newest schedule remains. Each delete is
                // waited on, so it cannot remove the task created next. A delete of a task that
                // does not exist is not checked.
                using (Process deleteProcess = Process.Start("Schtasks", "/delete /TN \"Shutdown\" /F")) { deleteProcess.WaitForExit(); }
                // The ShutdownLO task is removed the same way; both names match the tasks created
                // below.
                using (Process deleteProcess = Process.Start("Schtasks", "/delete /TN \"ShutdownLO\" /F")) { deleteProcess.WaitForExit(); }

                // Reoccurance 1 gives weekly tasks listing all seven weekdays; 0 gives one-time
                // tasks on the InputTime date.
                if (Config.Reoccurance.Equals(1))
                {
                    WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Scheduling weekly reoccuring shutdown");

                    // Weekly task named Shutdown at HH:MM with /F, run as USERS with /IT; the
                    // action runs Turnoff.exe with ShutdownTime as its argument. The executable
                    // path is wrapped in escaped quotes inside /TR so a path with spaces stays one
                    // token.
                    string arg = "/create /s " + Config.ComputerName + " /SC WEEKLY /D MON,TUE,WED,THU,FRI,SAT,SUN /tn \"Shutdown\" /ST " + hour + ":" + minute + " /F /RU USERS /IT /TR \"\\\"" + System.IO.Path.Combine(Application.StartupPath, "Turnoff.exe") + "\\\" " + Config.ShutdownTime.ToString(CultureInfo.CurrentCulture) + "\"";
                    ProcessStartInfo schtaksinfo = new ProcessStartInfo();
                    schtaksinfo.FileName = "Schtasks.exe";
                    schtaksinfo.Arguments = arg;
                    // UseShellExecute must be false for RedirectStandardOutput to work, and the
                    // captured output is what decides success.
                    schtaksinfo.UseShellExecute = false;
                    schtaksinfo.CreateNoWindow = true;
                    schtaksinfo.RedirectStandardOutput = true;
                    // Allows up to six attempts; setting trycounter to 6 on success ends the loop.
                    int trycounter = 0;
                    do
                    {
                        trycounter++;
                        using (Process schtasksProcess = Process.Start(schtaksinfo))
                        {
                            using (StreamReader reader = schtasksProcess.StandardOutput)
                            {
                                // All output is read before waiting, so a child filling its output
                                // pipe cannot block while this process waits for it to exit.
                                String result = reader.ReadToEnd();
                                // Any non-empty output counts as success; empty output leads to
                                // another attempt, and the sixth empty attempt returns false.
                                if (!String.IsNullOrEmpty(result))
                                {
                                    WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Schtasks " + result);
                                    Console.WriteLine("Scheduled task success");
                                    trycounter = 6;
                                }
                                else
                                {
                                    WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Unable to schedule task");
                                    if (trycounter == 6)
                                    {
                                        Console.WriteLine("Unable to schedule task");
                                        return false;
                                    }
                                }

                                // Runs after the success branch, so output containing ACCESS
                                // DENIED has already set trycounter to 6 and returns false on the
                                // first attempt.
                                if (result.ToUpper(CultureInfo.CurrentCulture).Contains("ACCESS DENIED"))
                                {
                                    WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Schtasks returns Access Denied");
                                    if (trycounter == 6)
                                    {
                                        Console.WriteLine("Unable to schedule task");
                                        return false;
                                    }
                                }
                            }
                            // Waits up to 10 seconds here, 30 seconds in the other loops, before
                            // the exit code is logged; the exit code does not decide success.
                            schtasksProcess.WaitForExit(10000);
                            WriteLog(System.DateTime.Now.ToString() + " - Shutdown: ExitCode is " + schtasksProcess.ExitCode);
                            schtasksProcess.Close();
                        }
                    } while (trycounter < 6);

                    WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Scheduling weekly reoccuring shutdown at logged off");

                    // Second weekly task, named ShutdownLO, at the same time but run as SYSTEM
                    // with /NP and /RL HIGHEST, passing -S to Turnoff.exe instead of the
                    // ShutdownTime value.
                    arg = "/create /s " + Config.ComputerName + " /SC WEEKLY /D MON,TUE,WED,THU,FRI,SAT,SUN /tn \"ShutdownLO\" /ST " + hour + ":" + minute + " /F /RU SYSTEM /NP /RL HIGHEST /TR \"\\\"" + System.IO.Path.Combine(Application.StartupPath, "Turnoff.exe") + "\\\" -S\"";
                    schtaksinfo = new ProcessStartInfo();
                    schtaksinfo.FileName = "Schtasks.exe";
                    schtaksinfo.Arguments = arg;
                    schtaksinfo.UseShellExecute = false;
                    schtaksinfo.CreateNoWindow = true;
                    schtaksinfo.RedirectStandardOutput = true;
                    // The counter is reset so the second task gets its own six attempts.
                    trycounter = 0;
                    do
                    {
                        trycounter++;
                        using (Process schtasksProcess = Process.Start(schtaksinfo))
                        {
                            using (StreamReader reader = schtasksProcess.StandardOutput)
                            {
                                String result = reader.ReadToEnd();
                                if (!String.IsNullOrEmpty(result))
                                {
                                    WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Schtasks " + result);
                                    Console.WriteLine("Scheduled task success");
                                    trycounter = 6;
                                }
                                else
                                {
                                    WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Unable to schedule task");
                                    if (trycounter == 6)
                                    {
                                        Console.WriteLine("Unable to schedule task");
                                        return false;
                                    }
                                }

                                if (result.ToUpper(CultureInfo.CurrentCulture).Contains("ACCESS DENIED"))
                                {
                                    WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Schtasks returns Access Denied");
                                    if (trycounter == 6)
                                    {
                                        Console.WriteLine("Unable to schedule task");
                                        return false;
                                    }
                                }
                            }
                            schtasksProcess.WaitForExit(30000);
                            WriteLog(System.DateTime.Now.ToString() + " - Shutdown: ExitCode is " + schtasksProcess.ExitCode);
                            schtasksProcess.Close();
                        }
                    } while (trycounter < 6);
                }
                else
                {
                    //one time occurrence
                    WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Scheduling a one time occurrence for the shutdown");

                    try
                    {
                        // Reads the culture's short date pattern again, as ParseInput does, to
                        // order the /SD date fields; here the two-digit month and day strings are
                        // used.
                        DateTimeFormatInfo dateFormat = CultureInfo.CreateSpecificCulture(System.Globalization.CultureInfo.CurrentCulture.Name).DateTimeFormat;
                        WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Date/Time pattern is " + dateFormat.ShortDatePattern);

                        string dateTimePattern = dateFormat.ShortDatePattern;
                        string firstField = "NONE";
                        string secondField = "NONE";
                        string thirdField = "NONE";

                        try
                        {
                            // For example "M/d/yyyy" gives "09/05/2011" for 5 Sep 2011, while
                            // "dd.MM.yyyy" splits on '.' and gives "05/09/2011"; the fields are
                            // joined with '/' in the argument whatever the culture separator is.
                            String[] patterns = dateTimePattern.Split(dateFormat.DateSeparator.ToCharArray());
                            if (patterns[0].ToUpper(CultureInfo.CurrentCulture).Contains('M'))
                            {
                                firstField = cleanMonth;
                            }
                            else if (patterns[0].ToUpper(CultureInfo.CurrentCulture).Contains('D'))
                            {
                                firstField = cleanDay;
                            }
                            else if (patterns[0].ToUpper(CultureInfo.CurrentCulture).Contains('Y'))
                            {
                                firstField = Config.InputTime.Year.ToString(CultureInfo.CurrentCulture);
                            }


                            if (patterns[1].ToUpper(CultureInfo.CurrentCulture).Contains('M'))
                            {
                                secondField = cleanMonth;
                            }
                            else if (patterns[1].ToUpper(CultureInfo.CurrentCulture).Contains('D'))
                            {
                                secondField = cleanDay;
                            }
                            else if (patterns[1].ToUpper(CultureInfo.CurrentCulture).Contains('Y'))
                            {
                                secondField = Config.InputTime.Year.ToString(CultureInfo.CurrentCulture);
                            }


                            if (patterns[2].ToUpper(CultureInfo.CurrentCulture).Contains('M'))
                            {
                                thirdField = cleanMonth;

                            }
                            else if (patterns[2].ToUpper(CultureInfo.CurrentCulture).Contains('D'))
                            {
                                thirdField = cleanDay;

                            }
                            else if (patterns[2].ToUpper(CultureInfo.CurrentCulture).Contains('Y'))
                            {
                                thirdField = Config.InputTime.Year.ToString(CultureInfo.CurrentCulture);

                            }
                        }
                        catch (IndexOutOfRangeException)
                        {
                            // Returns false before any task is created when the pattern has fewer
                            // than three parts; the old tasks have already been deleted at this
                            // point.
                            Console.WriteLine("Failed to schedule shutdown due to unrecognized Date format");
                            WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Failed to schedule shutdown due to unrecognized Date format");
                            return false;
                        }

                        // One-time task named Shutdown starting on the /SD date at HH:MM,
                        // otherwise built like the weekly user-session task.
                        String arg = "/create /s " + Config.ComputerName + " /SC ONCE /tn \"Shutdown\" /SD " + firstField + "/" + secondField + "/" + thirdField + " /ST " + hour + ":" + minute + " /F /RU USERS /IT /TR \"\\\"" + System.IO.Path.Combine(Application.StartupPath, "Turnoff.exe") + "\\\" " + Config.ShutdownTime.ToString(CultureInfo.CurrentCulture) + "\"";



                        ProcessStartInfo schtaksinfo = new ProcessStartInfo();
                        schtaksinfo.FileName = "Schtasks.exe";
                        schtaksinfo.Arguments = arg;
                        schtaksinfo.UseShellExecute = false;
                        schtaksinfo.CreateNoWindow = true;
                        schtaksinfo.RedirectStandardOutput = true;
                        // Same retry rules as the weekly loops: non-empty output ends them,
                        // access-denied output or six empty outputs return false.
                        int trycounter = 0;
                        do
                        {
                            trycounter++;
                            using (Process schtasksProcess = Process.Start(schtaksinfo))
                            {
                                using (StreamReader reader = schtasksProcess.StandardOutput)
                                {
                                    String result = reader.ReadToEnd();
                                    if (!String.IsNullOrEmpty(result))
                                    {
                                        WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Schtasks " + result);
                                        Console.WriteLine("Scheduled task success");
                                        trycounter = 6;
                                    }
                                    else
                                    {
                                        WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Unable to schedule task");
                                        if (trycounter == 6)
                                        {
                                            Console.WriteLine("Unable to schedule task");
                                            return false;
                                        }
                                    }

                                    if (result.ToUpper(CultureInfo.CurrentCulture).Contains("ACCESS DENIED"))
                                    {
                                        WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Schtasks returns Access Denied");
                                        if (trycounter == 6)
                                        {
                                            Console.WriteLine("Unable to schedule task");
                                            return false;
                                        }
                                    }
                                }
                                schtasksProcess.WaitForExit(30000);
                                WriteLog(System.DateTime.Now.ToString() + " - Shutdown: ExitCode is " + schtasksProcess.ExitCode);
                                schtasksProcess.Close();
                            }
                        } while (trycounter < 6);

                        // One-time ShutdownLO task with the same date and time, run as SYSTEM and
                        // passing -S to Turnoff.exe.
                        arg = "/create /s " + Config.ComputerName + " /SC ONCE /tn \"ShutdownLO\" /SD " + firstField + "/" + secondField + "/" + thirdField + " /ST " + hour + ":" + minute + " /F /RU SYSTEM /NP /RL HIGHEST /TR \"\\\"" + System.IO.Path.Combine(Application.StartupPath, "Turnoff.exe") + "\\\" -S\"";

                        schtaksinfo = new ProcessStartInfo();
                        schtaksinfo.FileName = "Schtasks.exe";
                        schtaksinfo.Arguments = arg;
                        schtaksinfo.UseShellExecute = false;
                        schtaksinfo.CreateNoWindow = true;
                        schtaksinfo.RedirectStandardOutput = true;
                        // Counter reset so this task gets its own six attempts.
                        trycounter = 0;
                        do
                        {
                            trycounter++;
                            using (Process schtasksProcess = Process.Start(schtaksinfo))
                            {
                                using (StreamReader reader = schtasksProcess.StandardOutput)
                                {
                                    String result = reader.ReadToEnd();
                                    if (!String.IsNullOrEmpty(result))
                                    {
                                        WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Schtasks " + result);
                                        Console.WriteLine("Scheduled task success");
                                        trycounter = 6;
                                    }
                                    else
                                    {
                                        WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Unable to schedule task");
                                        if (trycounter == 6)
                                        {
                                            Console.WriteLine("Unable to schedule task");
                                            return false;
                                        }
                                    }

                                    if (result.ToUpper(CultureInfo.CurrentCulture).Contains("ACCESS DENIED"))
                                    {
                                        WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Schtasks returns Access Denied");
                                        if (trycounter == 6)
                                        {
                                            Console.WriteLine("Unable to schedule task");
                                            return false;
                                        }
                                    }
                                }
                                schtasksProcess.WaitForExit(30000);
                                WriteLog(System.DateTime.Now.ToString() + " - Shutdown: ExitCode is " + schtasksProcess.ExitCode);
                                schtasksProcess.Close();
                            }
                        } while (trycounter < 6);
                    }
                    catch (ManageabilityException ex)
                    {
                        Console.WriteLine("Failed to schedule shutdown with " + ex.Message);
                        WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Failed to schedule shutdown with " + ex.Message);
                    }
                }

            }
            catch (ManageabilityException ex)
            {
                Console.WriteLine("Failed to create scheduled task for shutdown with " + ex.Message);
                WriteLog(System.DateTime.Now.ToString() + " - Shutdown: Failed to schedule the task with " + ex.Message);
                return false;
            }
            // Reached when no attempt loop returned false.
            return true;
        }
        #endregion

        #region Logging Functions
        public static void WriteLog(string information)
        {
            // Appends one line to PowerMgmt.log in the startup folder, first trimming the file
            // when it has grown past 2000 lines; the whole file is read on each call to count its
            // lines.
            String strLogPath = System.IO.Path.Combine(Application.StartupPath, "PowerMgmt.log");
            int intLogLineCount = 0;



            //Look for a Log file not to exceed 2000 lines
            //if file doesn't exist catch and log 0 count

            try
            {
                // File.OpenText throws FileNotFoundException when no log exists yet, and the count
                // then stays 0.
                using (StreamReader readerWriter = File.OpenText(strLogPath))
                {
                    while (readerWriter.ReadLine() != null)
                    {
                        intLogLineCount++;
                    }
                }


            }
            catch (FileNotFoundException)
            {
                intLogLineCount = 0;
            }


            // Trimming starts once the log passes 2000 lines. This call then rewrites the file and
            // appends the passed text after it.
            if (intLogLineCount > 2000)
            {
                // make a copy of  our current 2000 lines
                // let's create a temporary file

                String strTmpLogPath = System.IO.Path.Combine(Application.StartupPath, "PowerMgmt_tmp.log");


                String strLine = null;
                int intCurrentLineCount = 0;
                int intDeleteLowerThan = 0;
                bool foundRunStart = false;
                intDeleteLowerThan = intLogLineCount - 2000;

                using (StreamReader readerWriter = new StreamReader(strLogPath))
                {
                    using (StreamWriter sw = new StreamWriter(strTmpLogPath))
                    {
                        while ((strLine = readerWriter.ReadLine()) != null)
                        {
                            intCurrentLineCount++;
                            if (intCurrentLineCount > intDeleteLowerThan)
                            {
                                // Copying starts at the first "Begin EWS" line among the
                                // candidates and continues to the end, so a partial run at the top
                                // is cut off; when no candidate holds the marker, the rewritten
                                // file is empty.
                                if (strLine.Contains("Begin EWS") || foundRunStart)
                                {
                                    foundRunStart = true;
                                    sw.WriteLine(strLine);
                                }

                            }
                        }
                    }
                }

                //now let's move the temporary log file to the original one

                File.Delete(strLogPath);
                // The original is deleted before the copy, and the temporary file is removed
                // afterwards.
                File.Copy(strTmpLogPath, strLogPath);
                File.Delete(strTmpLogPath);
            }
            {
                //Write information to the end of the file
                StreamWriter writer = new StreamWriter(strLogPath, true);
                // The writer opens in append mode and creates the file when it is missing; closing
                // it flushes the line to disk.
                writer.WriteLine(information);
                writer.Close();
            }
        }
        #endregion

    }
}
