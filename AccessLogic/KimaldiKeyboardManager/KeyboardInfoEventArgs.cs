using System;

namespace KimaldiKeyboardManager
{
    /// <summary>
    /// The result of a keypad entry: the user number (-1 when only a password was asked for) and the password.
    /// </summary>
    public class KeyboardInfoEventArgs : EventArgs
    {
        public KeyboardInfoEventArgs(string idDevice, string commonIdDevice, int userNumber, string password)
        {
            IdDevice = idDevice;
            CommonIdDevice = commonIdDevice;
            UserNumber = userNumber;
            Password = password;
        }

        public string IdDevice { get; private set; }

        /// <summary>The device that receives the commands (the one whose keypad was used).</summary>
        public string CommonIdDevice { get; private set; }

        public int UserNumber { get; private set; }

        public string Password { get; private set; }
    }
}
