using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The application user the server acts as: column idUsers of the Parameters row (Oids.oidUsers when unset).
    /// </summary>
    public class Users
    {
        public Users()
        {
            object idUser = DataBase.Scalar("SELECT idUsers FROM Parameters WHERE idUsers IS NOT NULL AND idUsers <> '' LIMIT 1");
            IdUser = idUser != null ? idUser.ToString() : Oids.oidUsers;
        }

        public string IdUser { get; private set; }
    }
}
