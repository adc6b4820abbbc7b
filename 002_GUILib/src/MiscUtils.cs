/*
 * Holds static helpers used across the GUI: file size lookup, file-name cleanup, unit and time
 * formatting, a visual-tree search and two-byte firmware version handling. The methods are
 * independent and keep no state beyond a cached table of characters that are invalid in file
 * names.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace GUILib
{
    public class MiscUtils
    {
        /// <summary>
        /// Returns 0 for a missing file rather than throwing; the read handle lets others keep the
        /// file open for writing, and it is closed before the method returns.
        /// </summary>
        public static long FileSize(string fn)
        {
            if (!File.Exists(fn))
                return 0;

            FileStream f = new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                return f.Length;
            }
            finally
            {
                if (f != null) f.Close();
            }
        }

        private static char[] __InvalidPathChars = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Appends one character at a time, putting an underscore in place of each invalid
        /// file-name character, e.g. source "x" with append "a/b" gives "xa_b".
        /// </summary>
        public static string PathValidAppend(string source, string append)
        {
            for (int i = 0; i < append.Length; i++)
            {
                if (Array.IndexOf(__InvalidPathChars, append[i]) != -1)
                    source += "_";
                else
                    source += append[i];
            }

            return source;
        }

        /// <summary>
        /// Builds prefix, then model, then an underscore and the serial only when the serial is
        /// non-empty, then ending; e.g. "scan_", "ABC", "123", ".log" give "scan_ABC_123.log".
        /// </summary>
        public static string GetValidFileName(string model, string serial, string prefix, string ending)
        {
            String fn = "";

            fn = PathValidAppend(fn, prefix);
            fn = PathValidAppend(fn, model);

            if (serial != "")
            {
                fn += "_";
                fn = PathValidAppend(fn, serial);
            }

            return PathValidAppend(fn, ending);
        }

        /// <summary>
        /// Uses decimal units with integer division and strict comparisons, so 1000000 gives "1000
        /// KB/s" and 2500000 gives "2 MB/s".
        /// </summary>
        public static string SpeedToString(long Speed)
        {
            if (Speed > 1000000)
            {
                return string.Format("{0} MB/s", Speed / 1000000);
            }
            else if (Speed > 1000)
            {
                return string.Format("{0} KB/s", Speed / 1000);
            }
            else
            {
                return string.Format("{0} B/s", Speed);
            }
        }

        /// <summary>
        /// Same scheme with GB added: 1500000000 gives "1 GB", and exactly 1000000000 gives "1000
        /// MB".
        /// </summary>
        public static string CapacityToString(ulong Capacity)
        {
            if (Capacity > 1000000000)
            {
                return string.Format("{0} GB", Capacity / 1000000000);
            }
            else if (Capacity > 1000000)
            {
                return string.Format("{0} MB", Capacity / 1000000);
            }
            else if (Capacity > 1000)
            {
                return string.Format("{0} KB", Capacity / 1000);
            }
            else
            {
                return string.Format("{0} B", Capacity);
            }
        }

        /// <summary>
        /// Anything under 60 seconds reads "1 minute ago", under an hour gives whole minutes, and
        /// under 8 hours gives whole hours plus the leftover minutes, e.g. 2 h 5 min gives "2 hours
        /// 5 minutes ago"; older dates show the local short date and time.
        /// </summary>
        public static string RelativeTime(DateTime date)
        {
            DateTime now = DateTime.Now;
            TimeSpan time = now.Subtract(date);

            if (time.TotalSeconds < 60) return "1 minute ago";
            else if (time.TotalMinutes < 60)
            {
                if ((int)time.TotalMinutes == 1)
                    return "1 minute ago";
                else
                    return String.Format("{0} minutes ago", (int)time.TotalMinutes);
            }
            else if (time.TotalHours < 8)
            {
                string hrs = null;
                if ((int)time.TotalHours == 1)
                    hrs = "1 hour";
                else
                    hrs = String.Format("{0} hours", (int)(time.TotalHours));

                if (time.Minutes == 1)
                    return hrs + " 1 minute ago";
                else
                    return String.Format("{0} {1} minutes ago", hrs, time.Minutes);
            }
            else
            {
                return date.ToShortDateString() + " " + date.ToShortTimeString();
            }
        }


        /// <summary>
        /// Depth-first search that checks a child and then its whole subtree before moving to the
        /// next sibling, returning the first match found or null.
        /// </summary>
        public static childItem FindVisualChild<childItem>(DependencyObject obj)
    where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);

                if (child != null && child is childItem)
                    return (childItem)child;

                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);

                    if (childOfChild != null)
                        return childOfChild;
                }
            }

            return null;
        }

        public const int DefaultFwVersion = 0xBBAA;

        /// <summary>
        /// DefaultFwVersion maps to a fixed label; any other value prints its high byte, a dot,
        /// then its low byte in hex, e.g. 0x1A0F gives "1A.F".
        /// </summary>
        public static string FwVersionToString(int fwVersion)
        {
            if (fwVersion == DefaultFwVersion)
            {
                return "0 (Initial release)";
            }
            byte fwLow = (byte)(fwVersion & 0xFF);
            byte fwHigh = (byte)((fwVersion >> 8) & 0xFF);

            return String.Format("{0:X}.{1:X}", fwHigh, fwLow);
        }

        /// <summary>
        /// Returns 1, 0 or -1; DefaultFwVersion ranks below every other value, and otherwise the
        /// high byte decides and the low byte breaks ties, e.g. 0x0203 against 0x0110 gives 1.
        /// </summary>
        public static int FwCompareVersions(int fwVersion1, int fwVersion2)
        {
            byte fwVersion1Low = (byte)(fwVersion1 & 0xFF);
            byte fwVersion1High = (byte)((fwVersion1 >> 8) & 0xFF);
            byte fwVersion2Low = (byte)(fwVersion2 & 0xFF);
            byte fwVersion2High = (byte)((fwVersion2 >> 8) & 0xFF);

            if (fwVersion1 == fwVersion2)
                return 0;

            if (fwVersion2 == DefaultFwVersion)
                return 1;

            if (fwVersion1 == DefaultFwVersion)
                return -1;

            if (fwVersion1High > fwVersion2High)
                return 1;

            if (fwVersion1High == fwVersion2High && fwVersion1Low > fwVersion2Low)
                return 1;

            return -1;
        }

        /// <summary>
        /// Splits into hours, minutes and seconds with two-digit padding and no day rollover, e.g.
        /// 3725 gives "01:02:05" and 90000 gives "25:00:00".
        /// </summary>
        public static string SecondsToString(int secondsLeft)
        {
            int seconds = secondsLeft % 60;

            secondsLeft /= 60;

            int minutes = secondsLeft % 60;

            secondsLeft /= 60;

            int hours = secondsLeft;
            return String.Format("{0:00}:{1:00}:{2:00}", hours, minutes, seconds);
        }

        /// <summary>
        /// Reports only the largest nonzero units: 3725 gives "1 hours, 2 minutes" and 125 gives "2
        /// minutes", so the seconds are dropped.
        /// </summary>
        public static string EstimatedSecondsToString(Int64 secondsLeft)
        {
            Int64 seconds = secondsLeft % 60;

            secondsLeft /= 60;

            Int64 minutes = secondsLeft % 60;

            secondsLeft /= 60;

            Int64 hours = secondsLeft;

            if (hours > 0)
                return String.Format("{0} hours, {1} minutes", hours, minutes);
            if (minutes > 0)
                return String.Format("{0} minutes", minutes);
            return String.Format("{0} seconds", seconds);
        }
        
    }
}
