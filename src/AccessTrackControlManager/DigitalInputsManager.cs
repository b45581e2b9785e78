/*
 * Holds a device id, a common device id and a table of digital inputs, set once by the constructor
 * and then exposed read-only.
 */
using System.Collections;

namespace AccessTrackControlManager
{
    public class DigitalInputsManager
    {
        private string _idDevice;
        private string _commonIdDevice;
        private Hashtable _digitalInputs;

        public string IdDevice
        {
            get { return _idDevice; }
        }

        public string CommonIdDevice
        {
            get { return _commonIdDevice; }
        }

        public Hashtable DigitalInputs
        {
            get { return _digitalInputs; }
        }

        public DigitalInputsManager(string idDevice, string commonIdDevice, Hashtable digitalInputs)
        {
            _idDevice = idDevice;
            _commonIdDevice = commonIdDevice;
            // Keeps the caller's Hashtable reference itself, so changes made through either
            // reference are seen by both.
            _digitalInputs = digitalInputs;
        }


    }
}
