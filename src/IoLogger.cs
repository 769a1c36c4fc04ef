/*
 * IoLog stamps messages with the local time and passes them to a static callback that callers can
 * set. SecurityInfo exposes Win32 SetSecurityInfo with two of its constants. TimeBomb reports
 * expiry from static fields that its constructor sets. The shown code only ever sets the flag to
 * false, so HasExpired and InWarningPeriod return false and TimeToExpiration reports 1000 days.
 */
using System;

namespace Agilent.TMFramework.Connectivity
{
    public class IoLog
    {
        public delegate void WriteLogMessageDelegate(String message);
        /// <summary>
        /// While this is null, Error and Message drop their messages without output.
        /// </summary>
        public static WriteLogMessageDelegate WriteLogMessage;

        // Static members only: no instances.
        private IoLog()
        {
        }

        public static void Error(String message, String category)
        {
            if ( WriteLogMessage != null )
            {
                // Any exception from formatting or from the callback is swallowed, so logging
                // never throws into the caller.
                try
                {
                    DateTime now = DateTime.Now;
                    // Gives year, month and day digits, a dot, 24-hour time with milliseconds,
                    // then the UTC offset as +hh:mm.
                    String nowString = now.ToString("yyyyMMdd.HH:mm:ss.fffzzz");
                    String logMessage = String.Format("{0}:\n{1}", nowString, message);
                    // Produces "ERROR: category: timestamp:", a newline, then the message; Message
                    // builds the same text without the ERROR prefix.
                    WriteLogMessage("ERROR: " + category + ": " + logMessage);
                }
                catch
                {
                }
            }
        }

        public static void Message(String message, String category)
        {
            if (WriteLogMessage != null)
            {
                try
                {
                    DateTime now = DateTime.Now;
                    String nowString = now.ToString("yyyyMMdd.HH:mm:ss.fffzzz");
                    String logMessage = String.Format("{0}:\n{1}", nowString, message);
                    WriteLogMessage(category + ": " + logMessage);
                }
                catch
                {
                }
            }
        }
    }

    public sealed class SecurityInfo
    {
        public const int DACL_SECURITY_INFORMATION = 4;
        public const int SE_WINDOW_OBJECT = 7;
        public static IntPtr nullPointer = new IntPtr(0);

        private SecurityInfo()
        {
        }

        /// <summary>
        /// ExactSpelling makes the runtime bind exactly SetSecurityInfo in advapi32.dll, with no A
        /// or W suffix; the returned Win32 error code is zero on success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", ExactSpelling = true)]
        public static extern int SetSecurityInfo(IntPtr handle, int objectType, int securityInfo,
            IntPtr psidOwner, IntPtr psidGroup, IntPtr pDacl, IntPtr pSacl);
    }

    public sealed class TimeBomb
    {
        static bool s_timeBombEnabled = false;
        static DateTime s_expirationDate = new DateTime();
        static TimeSpan s_warningInterval = new TimeSpan(14, 0, 0, 0);

        public TimeBomb()
        {
            try
            {
                s_expirationDate = new DateTime(2050, 1, 1);
                s_timeBombEnabled = false;
            }

            catch (Exception e)
            {
                IoLog.Message(String.Format("Timebomb initialization error: {0}", e.ToString()), "TimeBomb");
                s_timeBombEnabled = false;
            }
        }

        public static bool TimeBombEnabled
        {
            get
            {
                return s_timeBombEnabled;
            }
        }

        public static bool HasExpired
        {
            get
            {
                bool expired = false;

                if (TimeBombEnabled)
                {
                    expired = (ExpirationDate <= DateTime.Now);
                }

                return expired;
            }
        }

        public static bool InWarningPeriod
        {
            get
            {
                bool needsWarning = false;

                if ( TimeBombEnabled && !HasExpired)
                {
                    // True when less than WarningInterval (14 days) remains: 10 days left gives
                    // true, 20 gives false.
                    needsWarning = ( TimeToExpiration < WarningInterval);
                }

                return needsWarning;
            }
        }

        public static DateTime ExpirationDate
        {
            get
            {
                return s_expirationDate;
            }
        }

        public static TimeSpan WarningInterval
        {
            get
            {
                return s_warningInterval;
            }
        }

        public static TimeSpan TimeToExpiration
        {
            get
            {
                TimeSpan timSpan = new TimeSpan(0L);

                if ( s_timeBombEnabled )
                {
                    DateTime now = DateTime.Now;
                    if (now < ExpirationDate)
                    {
                        timSpan = ExpirationDate - now;
                    }
                }
                else
                {
                    // When enabled and already past the date, the span stays zero; when disabled,
                    // a fixed 1000 days is reported.
                    timSpan = new TimeSpan(1000, 0, 0, 0);
                }

                return timSpan;
            }
        }

        public static string SoftwareExpiresString
        {
            get
            {
                // F0 rounds total days to a whole number: 0.4 gives "0" and shows "tomorrow", 1.3
                // gives "in 1 day", 2.6 gives "in 3 days".
                String expirationString = String.Format("{0:F0}", TimeToExpiration.TotalDays);
                if (expirationString == "0")
                {
                    expirationString = "tomorrow";
                }
                else if (expirationString == "1")
                {
                    expirationString = "in " + expirationString + " day";
                }
                else
                {
                    expirationString = "in " + expirationString + " days";
                }
                return (expirationString);
            }
        }
    }
}
