using System;

namespace AccessLogic.AccessCore
{
    /// <summary>
    /// Number conversions between the employee numbers kept in the database and the numbers kept on the terminals.
    /// Lanvotix only has 5 digits for an employee number, so a terminal number is shown as its last 5 digits.
    /// INEM terminals keep an employee (the callers never convert visitors) under its INEM number plus 100000;
    /// -1 and the other non-positive numbers mean "no user" and are left as they are.
    /// </summary>
    public static class CommonMethods
    {
        private const int LanvotixModulus = 100000;
        private const int InemOffset = 100000;

        public static int ConvertDeviceToLanvotixNumber(int number)
        {
            return number % LanvotixModulus;
        }

        public static int ConvertDeviceToInemNumber(int enrollNumber)
        {
            if (enrollNumber <= InemOffset)
            {
                return enrollNumber;
            }
            return enrollNumber - InemOffset;
        }

        public static int ConvertInemToDeviceNumber(int enrollNumber)
        {
            if (enrollNumber <= 0)
            {
                return enrollNumber;
            }
            return enrollNumber + InemOffset;
        }

        public static int ConvertToInt32(object value, int defaultValue)
        {
            if (value == null || value == DBNull.Value)
            {
                return defaultValue;
            }
            try
            {
                return Convert.ToInt32(value);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
            catch (InvalidCastException)
            {
                return defaultValue;
            }
            catch (OverflowException)
            {
                return defaultValue;
            }
        }
    }
}
