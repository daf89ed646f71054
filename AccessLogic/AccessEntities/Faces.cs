using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Face templates of employees and visitors. A terminal's `faces` table and the Faces table share the columns
    /// faceIndex (int), tmpData (the template) and tmpLength (int, 0 = no face).
    /// </summary>
    public class Faces
    {
        private string _idOwner;
        private int _faceIndex;
        private string _deviceType;

        public string TemplateStr { get; private set; }

        public Faces()
        {
            TemplateStr = string.Empty;
        }

        private Faces(string idOwner, DataRow row, Devices.DeviceType devType)
        {
            _idOwner = idOwner;
            _faceIndex = Convert.ToInt32(row["faceIndex"]);
            _deviceType = devType.ToString();
            TemplateStr = row["tmpData"].ToString();
        }

        /// <summary>
        /// The faces (of a terminal's or a GetEmployeeFace table) that hold a template, as Faces of the owner.
        /// </summary>
        public ArrayList BuildFaceList(string idOwner, DataTable faces, Devices.DeviceType devType)
        {
            ArrayList list = new ArrayList();
            foreach (DataRow row in faces.Rows)
            {
                if (Convert.ToInt32(row["tmpLength"]) > 0 && row["tmpData"].ToString() != string.Empty)
                    list.Add(new Faces(idOwner, row, devType));
            }
            return list;
        }

        /// <summary>
        /// Deletes every face of the owner (an employee's or a visitor's id).
        /// </summary>
        public int DelAllEmployeeFace(string idOwner)
        {
            return DataBase.Execute("DELETE FROM Faces WHERE idOwner = @p0", idOwner);
        }

        public void AddFaceToDB()
        {
            DataBase.Execute(
                "INSERT INTO Faces (idFaces, idOwner, faceIndex, tmpData, tmpLength, deviceType, createdAt) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                DataBase.NewId(), _idOwner, _faceIndex, TemplateStr, TemplateStr.Length, _deviceType, DateTime.Now);
        }

        public DataTable GetEmployeeFace(string idEmployee)
        {
            return DataBase.Query(
                "SELECT idFaces, idOwner, faceIndex, tmpData, tmpLength, deviceType FROM Faces WHERE idOwner = @p0 ORDER BY faceIndex",
                idEmployee);
        }
    }
}
