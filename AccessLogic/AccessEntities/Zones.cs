using System;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Access zones: devices grouped by zone, the zone capacity and the relay that signals a full zone,
    /// and the Inbio authorizations kept aside while a zone is full.
    /// </summary>
    public class Zones
    {
        public DataTable getAccessZonesById(string idZones)
        {
            return DataBase.Query("SELECT * FROM AccessZones WHERE idAccessZones = @p0", idZones);
        }

        public DataTable getAccessZonesByCode(string code)
        {
            return DataBase.Query("SELECT * FROM AccessZones WHERE code = @p0", code);
        }

        // Only enabled zones act on the devices' events.
        public DataTable getAccessZonesByDevice(string idDevice)
        {
            return DataBase.Query(
                "SELECT z.* FROM AccessZones z INNER JOIN AccessZonesDevices zd ON zd.idAccessZones = z.idAccessZones " +
                "WHERE zd.idDevices = @p0 AND z.enable = 1", idDevice);
        }

        public DataTable GetAllAccessZonesEnabled()
        {
            return DataBase.Query("SELECT * FROM AccessZones WHERE enable = 1");
        }

        // The enabled devices of the zone (the callers look them up in the list of connected devices).
        public DataTable GetAllAccessZonesDevices(string idAccessZones)
        {
            return DataBase.Query(
                "SELECT zd.idAccessZones, zd.idDevices FROM AccessZonesDevices zd INNER JOIN Devices d ON d.idDevices = zd.idDevices " +
                "WHERE zd.idAccessZones = @p0 AND d.enable = 1", idAccessZones);
        }

        public void UpdateAccessZoneLastOpenCloseStatus(string idAccessZones, int status)
        {
            DataBase.Execute("UPDATE AccessZones SET lastOpenCloseStatus = @p0 WHERE idAccessZones = @p1", status, idAccessZones);
        }

        public void AddDevicesInbioAuthorizations(string idDevice, string strData)
        {
            DataBase.Execute(
                "INSERT INTO DevicesInbioAuthorizations (idDevicesInbioAuthorizations, idDevices, strData, createdAt) VALUES (@p0, @p1, @p2, @p3)",
                DataBase.NewId(), idDevice, strData, DateTime.Now);
        }

        public DataTable GetDevicesInbioAuthorizations(string idDevice)
        {
            return DataBase.Query(
                "SELECT idDevicesInbioAuthorizations, idDevices, strData FROM DevicesInbioAuthorizations WHERE idDevices = @p0 ORDER BY createdAt",
                idDevice);
        }

        public void DeleteDevicesInbioAuthorizations(string idDevicesInbioAuthorizations)
        {
            DataBase.Execute("DELETE FROM DevicesInbioAuthorizations WHERE idDevicesInbioAuthorizations = @p0", idDevicesInbioAuthorizations);
        }
    }
}
