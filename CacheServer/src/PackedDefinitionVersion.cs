using System;
using System.Runtime.InteropServices;

namespace CacheServer
{
    /// <summary>
    /// Three packed bytes plus a 32-bit revision, seven bytes with Pack = 1. HashRequest embeds this
    /// struct last, so the field order below is part of the wire layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PackedDefinitionVersion
    {
        public PackedDefinitionVersion(int year, byte month, byte day, uint revision)
        {
            const string excptMsgFmt = "The definition is not formated properly: {0}/{1}/{2}/{3}";

            try
            {
                // DaysInMonth throws ArgumentOutOfRangeException for a month outside 1..12 or a
                // year outside 1..9999; both are caught below and rethrown as
                // DefinitionParseException.
                if (day <= 0 || day > DateTime.DaysInMonth(year, month))
                {
                    string excptMsg = string.Format(excptMsgFmt, year, month, day, revision);
                    throw new DefinitionParseException(excptMsg);
                }
                else
                {
                    // Year is stored as an offset from 1900 in one byte, so only 1900..2155 fit;
                    // anything else overflows the checked cast.
                    this.year = checked((byte)(year - 1900));
                    this.month = month;
                    this.day = day;
                    this.revision = revision;
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // Will be thrown if month is invalid
                string excptMsg = string.Format(excptMsgFmt, year, month, day, revision);
                throw new DefinitionParseException(excptMsg);
            }
            catch (OverflowException)
            {
                // Will be thrown if the difference between year and base is invalid
                string excptMsg = string.Format(excptMsgFmt, year, month, day, revision);
                throw new DefinitionParseException(excptMsg);
            }
        }

        public static explicit operator long(PackedDefinitionVersion version)
        {
            // Decimal packing, e.g. 2012/3/14 revision 5 gives 2012*10^7 + 3*10^5 + 14*10^3 + 5 =
            // 20120314005. Revisions of 1000 or more spill into the day digits, so ordering holds
            // only below that.
            long year = (version.year + 1900L) * 10000000L;
            long month = version.month * 100000L;
            long day = version.day * 1000L;
            long revision = version.revision;
            return year + month + day + revision;
        }

        private uint revision;
        private byte month;

        private byte day;

        private byte year;
    }
}
