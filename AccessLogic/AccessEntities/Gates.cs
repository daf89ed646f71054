using System;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Gates and barriers driven by device relays (weekly opening hours, antipassback limits)
    /// and the licence plate images received from the plate readers.
    /// </summary>
    public class Gates
    {
        // The gate read by the device; its relays may belong to other devices (idDeviceOpen, idDeviceClose).
        public DataTable GetGatesDetailsByDevice(string idDevice)
        {
            return DataBase.Query("SELECT * FROM Gates WHERE idDevices = @p0", idDevice);
        }

        public void UpdateGatesLastOpen(string idGates, DateTime lastOpen)
        {
            DataBase.Execute("UPDATE Gates SET lastOpen = @p0 WHERE idGates = @p1", lastOpen, idGates);
        }

        public void UpdateGatesLastClose(string idGates, DateTime lastClose)
        {
            DataBase.Execute("UPDATE Gates SET lastClose = @p0 WHERE idGates = @p1", lastClose, idGates);
        }

        /// <summary>
        /// Stores a plate image; returns its id, or "-1" when it could not be stored.
        /// </summary>
        public string AddLprInfoReceived(string fileName, byte[] plateImage, string plate, string idDevice)
        {
            string idLprImages = DataBase.NewId();
            try
            {
                DataBase.Execute(
                    "INSERT INTO LprImages (idLprImages, idDevices, fileName, plate, image, receivedAt) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    idLprImages, idDevice, fileName, plate, plateImage, DateTime.Now);
                return idLprImages;
            }
            catch (System.Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("AddLprInfoReceived " + plate, ex);
                return "-1";
            }
        }

        // Links the plate image to the movement it caused.
        public void UpdateLprInfoReceived(string idLprInfo, string idEmployee, string idVisitor, string idMoviment)
        {
            DataBase.Execute(
                "UPDATE LprImages SET idEmployees = @p0, idVisitors = @p1, idMoviments = @p2 WHERE idLprImages = @p3",
                idEmployee, idVisitor, idMoviment, idLprInfo);
        }
    }
}
