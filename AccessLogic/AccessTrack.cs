using System;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;

namespace AccessLogic
{
    /// <summary>
    /// The application context: parameters, devices (with their DeviceConnection objects), the current user,
    /// system audit and translated texts.
    /// </summary>
    public class AccessTrack
    {
        public AccessTrack()
        {
            Param = new Parameters();
            Devs = new Devices();
            Users = new Users();
        }

        public Parameters Param { get; private set; }

        public Devices Devs { get; private set; }

        public Users Users { get; private set; }

        public void addSystemAudit(string idAuditType, string description, string idUser, string extra)
        {
            DataBase.Execute("INSERT INTO SystemAudit (idSystemAudit, idSystemAuditType, description, idUsers, extra, date) " +
                             "VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                             DataBase.NewId(), idAuditType, description, idUser, extra, DateTime.Now);
        }

        /// <summary>
        /// The text of the key (a Portuguese source text) in the language of the Parameters row, from table
        /// Resources; the key itself when there is no translation.
        /// </summary>
        public string Rm_GetString(string key)
        {
            object text = DataBase.Scalar("SELECT r.text FROM Resources r JOIN Parameters p ON r.language = p.language " +
                                          "WHERE r.resourceKey = @p0 LIMIT 1", key);
            return text != null ? text.ToString() : key;
        }
    }
}
