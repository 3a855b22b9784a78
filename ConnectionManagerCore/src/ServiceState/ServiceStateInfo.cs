/*
 * Holds a snapshot of modem and connection status in which each value is paired with the local
 * time its setter last ran, and converts it to and from a single tilde-separated line. Property
 * setters stamp DateTime.Now, while the copy constructor and Parse write the private fields
 * directly, so stored times survive copying and parsing. ToString writes a signature, a version,
 * the start time, value/time pairs and the message, and Parse checks the signature, version and
 * field count before reading them back by position. The ConnectionState setter also maintains the
 * start time behind Uptime. The raw signal value is turned into dBm and percent by derived
 * getters.
 */
using System;
using System.Linq;
using System.Text;

namespace ConnectionManagerCore.ServiceState
{
    public class ServiceStateInfo
    {
        /// <summary>
        /// Marker for a signal value that was never read; SetDefaults stores it, and because it
        /// lies outside 0..31 it makes CsqdBm return Int32.MinValue and CsqPercents return 0.
        /// </summary>
        public static readonly int CsqNotRead = Int32.MinValue;
        /// <summary>
        /// Raw value 99 is passed through unchanged by CsqdBm and gives 0 percent; both getters
        /// test it before the 0..31 range check, which would otherwise catch it.
        /// </summary>
        public static readonly int CsqNotMeasured = 99;
        /// <summary>
        /// Format version that ToString writes; Parse accepts any version from 1 up to this value.
        /// </summary>
        public static readonly int Version = 2;
        /// <summary>
        /// First field of every serialized line; Parse rejects input whose first field differs.
        /// </summary>
        public static readonly string Signature = "RALRAREX";

        /// <summary>
        /// Each update time records, in local time, when the matching setter last ran; only the
        /// setters, the copy constructor and Parse change them.
        /// </summary>
        private DateTime _CsqUpdateTime;
        private DateTime _SimStatusUpdateTime;
        private DateTime _CarrierNameUpdateTime;
        private DateTime _ModemInfoUpdateTime;
        private DateTime _IPAddressUpdateTime;
        private DateTime _ConnectionStateUpdateTime;
        private DateTime _ModemPortStateUpdateTime;
        private DateTime _ModemStateUpdateTime;
        private DateTime _SelectedApnUpdateTime;
        private DateTime _IMEIUpdateTime;

        private int _CsqRaw;
        private SimStatus _SimStatus;
        private string _CarrierName;
        private string _SelectedApn;
        private string _ModemInfo;
        private string _IPAddress;
        private ConnectionState _ConnectionState;
        private ModemPortState _ModemPortState;
        private ModemState _ModemState;
        /// <summary>
        /// Start of the current Started period, or DateTime.MinValue when not started; Uptime
        /// treats MinValue as not running.
        /// </summary>
        private DateTime _ServiceStartTime;
        private string _IMEI;

        /// <summary>
        /// Free text with no update time; ToString writes it last and Parse takes it from the last
        /// field.
        /// </summary>
        public string Message;

        public DateTime CsqUpdateTime
        {
            get { return _CsqUpdateTime; }
        }
        public DateTime SimStatusUpdateTime
        {
            get { return _SimStatusUpdateTime;  }
        }
        public DateTime CarrierNameUpdateTime
        {
            get { return _CarrierNameUpdateTime; }
        }
        public DateTime SelectedApnUpdateTime
        {
            get { return _SelectedApnUpdateTime; }
        }
        public DateTime ModemInfoUpdateTime
        {
            get { return _ModemInfoUpdateTime; }
        }
        public DateTime IPAddressUpdateTime
        {
            get { return _IPAddressUpdateTime; }
        }
        public DateTime ConnectionStateUpdateTime
        {
            get { return _ConnectionStateUpdateTime; }
        }
        public DateTime ModemPortStateUpdateTime
        {
            get { return _ModemPortStateUpdateTime; }
        }
        public DateTime ModemStateUpdateTime
        {
            get { return _ModemStateUpdateTime; }
        }
        public DateTime IMEIUpdateTime
        {
            get { return _IMEIUpdateTime; }
        }

        /// <summary>
        /// No range check on assignment; the derived getters below decide how out-of-range values
        /// are reported.
        /// </summary>
        public int CsqRaw
        {
            get { return _CsqRaw; }
            set
            {
                _CsqRaw = value;
                _CsqUpdateTime = DateTime.Now;
            }
        }
        /// <summary>
        /// Converts the raw value to dBm in 2 dB steps, with -111 at 1: raw 0 gives -113, raw 15
        /// gives -111 + 14*2 = -83 and raw 31 gives -51. A not-measured value returns 99, and
        /// anything else outside 0..31 returns Int32.MinValue.
        /// </summary>
        public double CsqdBm
        {
            get
            {
                if (_CsqRaw == CsqNotMeasured)
                    return CsqNotMeasured;
                if (_CsqRaw < 0 || _CsqRaw > 31)
                    return CsqNotRead;

                return -111 + (_CsqRaw - 1) * 2;
            }
        }
        /// <summary>
        /// Scales 0..31 linearly to 0..100 with integer division, so 15 gives 1500 / 31 = 48 and 31
        /// gives 100; not-measured and out-of-range values give 0.
        /// </summary>
        public int CsqPercents
        {
            get
            {
                if (_CsqRaw == CsqNotMeasured)
                    return 0;
                if (_CsqRaw < 0 || _CsqRaw > 31)
                    return 0;

                int result = 100 * _CsqRaw / 31;

                if (result < 0)
                    result = 0;
                if (result > 100)
                    result = 100;

                return result;
            }
        }

        public SimStatus SimStatus
        {
            get { return _SimStatus; }
            set
            {
                _SimStatus = value;
                _SimStatusUpdateTime = DateTime.Now;
            }
        }
        public string CarrierName
        {
            get { return _CarrierName; }
            set
            {
                _CarrierName = value;
                _CarrierNameUpdateTime = DateTime.Now;
            }
        }
        public string SelectedApn
        {
            get { return _SelectedApn; }
            set
            {
                _SelectedApn = value;
                _SelectedApnUpdateTime = DateTime.Now;
            }
        }
        public string ModemInfo
        {
            get { return _ModemInfo; }
            set
            {
                _ModemInfo = value;
                _ModemInfoUpdateTime = DateTime.Now;
            }
        }
        public string IPAddress
        {
            get { return _IPAddress; }
            set
            {
                _IPAddress = value;
                _IPAddressUpdateTime = DateTime.Now;
            }
        }

        public ConnectionState ConnectionState
        {
            get { return _ConnectionState; }
            set
            {
                // Only a change into Started stamps the start time, so repeated Started
                // assignments keep Uptime counting from the first one; any other state clears it.
                if (value == ConnectionState.Started && _ConnectionState != ConnectionState.Started)
                    _ServiceStartTime = DateTime.Now;
                else if (value != ConnectionState.Started)
                    _ServiceStartTime = DateTime.MinValue;

                _ConnectionState = value;
                _ConnectionStateUpdateTime = DateTime.Now;
            }
        }
        public ModemPortState ModemPortState
        {
            get { return _ModemPortState; }
            set
            {
                _ModemPortState = value;
                _ModemPortStateUpdateTime = DateTime.Now;
            }
        }
        public ModemState ModemState
        {
            get { return _ModemState; }
            set
            {
                _ModemState = value;
                _ModemStateUpdateTime = DateTime.Now;
            }
        }
        /// <summary>
        /// Time since the connection last entered Started, or zero while the start time is cleared.
        /// </summary>
        public TimeSpan Uptime
        {
            get
            {
                if (_ServiceStartTime == DateTime.MinValue)
                    return TimeSpan.Zero;

                return DateTime.Now - _ServiceStartTime;
            }
        }
        public string IMEI
        {
            get { return _IMEI; }
            set
            {
                _IMEI = value;
                _IMEIUpdateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Runs SetDefaults, so every update time starts at the construction time.
        /// </summary>
        public ServiceStateInfo()
        {
            SetDefaults();
        }
        /// <summary>
        /// Copies every field straight from src and bypasses the setters, so the source's update
        /// times and start time are kept rather than restamped.
        /// </summary>
        public ServiceStateInfo(ServiceStateInfo src)
        {
            _CsqRaw = src._CsqRaw;
            _SimStatus = src._SimStatus;
            _CarrierName = src._CarrierName;
            _SelectedApn = src.SelectedApn;
            _ModemInfo = src._ModemInfo;
            _IPAddress = src._IPAddress;
            _ConnectionState = src._ConnectionState;
            _ModemPortState = src._ModemPortState;
            _ModemState = src._ModemState;
            _ServiceStartTime = src._ServiceStartTime;
            _IMEI = src.IMEI;

            _CsqUpdateTime = src._CsqUpdateTime;
            _SimStatusUpdateTime = src._SimStatusUpdateTime;
            _CarrierNameUpdateTime = src._CarrierNameUpdateTime;
            _SelectedApnUpdateTime = src._SelectedApnUpdateTime;
            _ModemInfoUpdateTime = src._ModemInfoUpdateTime;
            _IPAddressUpdateTime = src._IPAddressUpdateTime;
            _ConnectionStateUpdateTime = src._ConnectionStateUpdateTime;
            _ModemPortStateUpdateTime = src._ModemPortStateUpdateTime;
            _ModemStateUpdateTime = src._ModemStateUpdateTime;
            _IMEIUpdateTime = src.IMEIUpdateTime;

            Message = src.Message;
        }
        /// <summary>
        /// Resets through the setters, so all update times become now. The ConnectionState setter
        /// already clears the start time, and the last line clears it again.
        /// </summary>
        public void SetDefaults()
        {
            Message = "";
            CsqRaw = CsqNotRead;

            SimStatus = SimStatus.NotDefined;
            SelectedApn = "";
            CarrierName = "";
            ModemInfo = "";
            IPAddress = "";
            ConnectionState = ConnectionState.NotDefined;
            ModemPortState = ModemPortState.NotDefined;
            ModemState = ModemState.NotDefined;

            IMEI = "";

            _ServiceStartTime = DateTime.MinValue;
        }

        /// <summary>
        /// Produces the line Parse reads: signature, version, start time as ticks, then value~time
        /// pairs for signal, SIM, carrier, APN, modem info, IP, connection, port and modem states
        /// and IMEI, and finally the message, 24 fields in all. Update times use the default
        /// DateTime text, which follows the current culture and keeps only whole seconds, so a
        /// round trip needs the same culture and loses milliseconds; the start ticks keep full
        /// precision. Text values are written as they are, so a '~' inside one adds fields and
        /// Parse then rejects the line.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("{0}~{1}~", Signature, Version);
            sb.AppendFormat("{0}", _ServiceStartTime.Ticks);
            sb.Append("~");
            sb.AppendFormat("{0}~{1}", _CsqRaw, _CsqUpdateTime);
            sb.Append("~");
            sb.AppendFormat("{0}~{1}", _SimStatus, _SimStatusUpdateTime);
            sb.Append("~");
            sb.AppendFormat("{0}~{1}", _CarrierName, _CarrierNameUpdateTime);
            sb.Append("~");
            sb.AppendFormat("{0}~{1}", _SelectedApn, _SelectedApnUpdateTime);
            sb.Append("~");
            sb.AppendFormat("{0}~{1}", _ModemInfo, _ModemInfoUpdateTime);
            sb.Append("~");
            sb.AppendFormat("{0}~{1}", _IPAddress, _IPAddressUpdateTime);
            sb.Append("~");
            sb.AppendFormat("{0}~{1}", _ConnectionState, _ConnectionStateUpdateTime);
            sb.Append("~");
            sb.AppendFormat("{0}~{1}", _ModemPortState, _ModemPortStateUpdateTime);
            sb.Append("~");
            sb.AppendFormat("{0}~{1}", _ModemState, _ModemStateUpdateTime);
            sb.Append("~");
            sb.AppendFormat("{0}~{1}", _IMEI, _IMEIUpdateTime);
            sb.Append("~");
            sb.Append(Message);

            return sb.ToString();
        }
        /// <summary>
        /// Returns a separate instance through the copy constructor; later setter calls on either
        /// object do not change the other.
        /// </summary>
        public ServiceStateInfo Clone()
        {
            return new ServiceStateInfo(this);
        }

        /// <summary>
        /// Rebuilds an instance from a ToString line. It throws FormatException for a wrong
        /// signature, version or field count, and an exception from any field's parse call
        /// propagates unchanged.
        /// </summary>
        public static ServiceStateInfo Parse(string input)
        {
            // Starts from defaults, so a version 1 line leaves IMEI empty with its update time set
            // to the parse time.
            ServiceStateInfo result = new ServiceStateInfo();

            string[] fields = input.Split(new char[] { '~' });

            // Guards the two reads below; a line without '~' yields a single field.
            if (fields.Length < 2)
                throw new FormatException("Too few fields in input string.");

            string signature = fields[0];
            if (signature != Signature)
                throw new FormatException("Bad signature.");

            // Throws if the version field is not an integer.
            int version = int.Parse(fields[1]);
            if (version < 1 || version > Version)
                throw new FormatException("Unsupported version.");

            // Version 2 needs exactly 24 fields, the count ToString writes. Version 1 has 22: the
            // same layout without the IMEI pair, so its IMEI keeps the default.
            if (version == 1 && fields.Length != 22)
                throw new FormatException("Too few fields in input string for Version 1.");
            else if (version == 2 && fields.Length != 24)
                throw new FormatException("Too few fields in input string for Version 2.");

            // Fields are read by fixed position: values sit at odd indexes from 3, and each
            // value's time sits at the following even index.
            result._ServiceStartTime = new DateTime(long.Parse(fields[2]));
            result._CsqRaw = int.Parse(fields[3]);
            result._CsqUpdateTime = DateTime.Parse(fields[4]);
            // Enum.Parse matches the member name that ToString wrote, and it also accepts a
            // numeric string.
            result._SimStatus = (SimStatus)Enum.Parse(typeof(SimStatus), fields[5]);
            result._SimStatusUpdateTime = DateTime.Parse(fields[6]);
            result._CarrierName = fields[7];
            result._CarrierNameUpdateTime = DateTime.Parse(fields[8]);
            result._SelectedApn = fields[9];
            result._SelectedApnUpdateTime = DateTime.Parse(fields[10]);
            result._ModemInfo = fields[11];
            result._ModemInfoUpdateTime = DateTime.Parse(fields[12]);
            result._IPAddress = fields[13];
            result._IPAddressUpdateTime = DateTime.Parse(fields[14]);
            result._ConnectionState = (ConnectionState)Enum.Parse(typeof(ConnectionState), fields[15]);
            result._ConnectionStateUpdateTime = DateTime.Parse(fields[16]);
            result._ModemPortState = (ModemPortState)Enum.Parse(typeof(ModemPortState), fields[17]);
            result._ModemPortStateUpdateTime = DateTime.Parse(fields[18]);
            result._ModemState = (ModemState)Enum.Parse(typeof(ModemState), fields[19]);
            result._ModemStateUpdateTime = DateTime.Parse(fields[20]);
            if (version == 2)
            {
                result._IMEI = fields[21];
                result._IMEIUpdateTime = DateTime.Parse(fields[22]);
            }
            // The message is always the last field: index 21 in version 1 and index 23 in version
            // 2.
            result.Message = fields[fields.Length - 1];

            return result;
        }
        /// <summary>
        /// Wraps Parse and turns any exception, including the one that null input causes, into
        /// false with ss set to null.
        /// </summary>
        public static bool TryParse(string input, out ServiceStateInfo ss)
        {
            bool result = false;

            try
            {
                ss = Parse(input);
                result = true;
            }
            catch
            {
                ss = null;
            }

            return result;
        }
    }
}
