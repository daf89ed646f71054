/*
 * Holds a device id, a common device id and a table of digital inputs, all set once by the
 * constructor and exposed read-only.
 */
namespace AccessTrackControlManager
{
    public class DigitalInputsManager
    {
        private string _idDevice;
        private string _commonIdDevice;
        private System.Collections.Hashtable _digitalInputs;

        public string IdDevice
        {
            get { return _idDevice; }
        }

        public string CommonIdDevice
        {
            get { return _commonIdDevice; }
        }

        public System.Collections.Hashtable DigitalInputs
        {
            get { return _digitalInputs; }
        }

        /// <summary>
        /// The hashtable reference is stored as given, so the caller and this object share it and
        /// see each other's changes.
        /// </summary>
        public DigitalInputsManager(string idDevice, string commonIdDevice, System.Collections.Hashtable digitalInputs)
        {
            _idDevice = idDevice;
            _commonIdDevice = commonIdDevice;
            _digitalInputs = digitalInputs;
        }
    }
}
