using System;

namespace AccessLogic.AccessDevices
{
    /// <summary>
    /// The time zones a device is restricted to (table DevicesRestrictTimezones): when a device has one, users are
    /// sent to it with that time zone instead of their own.
    /// </summary>
    public class DeviceRestrictTimezone
    {
        // The id of the first restricted time zone of the device; Guid.Empty ("00000000-…") when it has none.
        public string GetFirstDeviceRestrictTimezone(string idDevice)
        {
            object idTimeZones = DataBase.Scalar("SELECT idTimeZones FROM DevicesRestrictTimezones WHERE idDevices = @p0 " +
                                                 "ORDER BY createdAt, rowid LIMIT 1", idDevice);
            return idTimeZones != null ? idTimeZones.ToString() : Guid.Empty.ToString();
        }
    }
}
