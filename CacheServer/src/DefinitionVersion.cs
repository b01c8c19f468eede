using System;
using System.Linq;
using log4net;

namespace CacheServer
{
    /// <summary>
    /// A Shared Insight definition revision number.
    /// </summary>
    public struct DefinitionVersion
    {
        /// <summary>
        /// The definition revision number.
        /// </summary>
        private long version;

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Create a new DefinitionVersion instance from the specified number.
        /// </summary>
        /// <param name="version">A positive integer.</param>
        DefinitionVersion(long version)
        {
            // Negative revisions are rejected, but zero passes, so the valid range is 0 through
            // long.MaxValue. The constructor is private, so the explicit conversions from long and
            // PackedDefinitionVersion are the only way in, and both run this check.
            // default(DefinitionVersion) also holds 0 without running it.
            if (0 > version)
            {
                string message = "The definition revision \"" + version + "\" is invalid.";
                Log.Warn(message);
                throw new DefinitionParseException(message);
            }

            this.version = version;
        }

        /// <summary>
        /// Compares two definition revision numbers.
        /// </summary>
        /// <param name="left">The left-hand side argument.</param>
        /// <param name="right">The right-hand side argument.</param>
        /// <returns>True when they are both equal, otherwise false.</returns>
        public static bool operator == (DefinitionVersion left, DefinitionVersion right)
        {
            // Equality uses the raw number only. Equals and GetHashCode follow the same field, so
            // instances behave consistently as dictionary keys.
            return left.version == right.version;
        }

        /// <summary>
        /// Compares two definition revision numbers.
        /// </summary>
        /// <param name="left">The left-hand side argument.</param>
        /// <param name="right">The right-hand side argument.</param>
        /// <returns>True when they are NOT equal, otherwise false.</returns>
        public static bool operator != (DefinitionVersion left, DefinitionVersion right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Convert a definition revision into its native integer value.
        /// </summary>
        /// <param name="version">The definition revision to convert.</param>
        /// <returns>The native integer value.</returns>
        public static explicit operator long (DefinitionVersion version)
        {
            return version.version;
        }

        /// <summary>
        /// Convert a native definition revision integer value into a DefinitionVersion.
        /// </summary>
        /// <param name="version">The definition revision number to convert.</param>
        /// <returns>The corresponding DefinitionVersion.</returns>
        public static explicit operator DefinitionVersion (long version)
        {
            return new DefinitionVersion(version);
        }

        /// <summary>
        /// Convert a packed definition revision integer value into a DefinitionVersion.
        /// </summary>
        /// <param name="version">The packed definition revision number to convert.</param>
        /// <returns>The corresponding DefinitionVersion.</returns>
        public static explicit operator DefinitionVersion (PackedDefinitionVersion version)
        {
            // The packed value is first reduced to a long, then validated like any other long.
            return new DefinitionVersion((long) version);
        }

        /// <summary>
        /// Determine the equality of the specified object to this instance.
        /// </summary>
        /// <param name="obj">The object to compare.</param>
        /// <returns>True when they are equal, otherwise false.</returns>
        public override bool Equals (object obj)
        {
            // A boxed long with the same number is not equal. Only another DefinitionVersion can
            // be.
            return obj is DefinitionVersion && this == (DefinitionVersion)obj;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>The hash code of the revision number.</returns>
        public override int GetHashCode ()
        {
            return version.GetHashCode();
        }

        /// <summary>
        /// Return the string representation of the definition revision.
        /// </summary>
        /// <returns>The revision number as a string.</returns>
        public override string ToString()
        {
            // Plain decimal form of the number, e.g. 42 gives "42".
            return version.ToString();
        }
    }
}
