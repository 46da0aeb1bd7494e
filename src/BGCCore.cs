/*
 * Talks to a three-axis controller board (roll, pitch, yaw) over a serial link and mirrors its
 * state as bindable properties. Outgoing commands are framed by SendCommand. A background loop
 * started by ConnectAsync reads replies with ReadPacketAsync, checks both checksums and dispatches
 * on the command byte to parsers, which copy struct fields into properties that raise
 * PropertyChanged. The same profile properties can be saved to or loaded from a positional XML
 * file, or packed back into a struct by WriteParams. Failures and lost links reach callers through
 * MessageCreated and ConnectionBroken, which are posted to the supplied synchronization context.
 */
using System;
using System.Threading.Tasks;

using System.Threading;
using System.ComponentModel;
using System.Xml;

using System.Xml.XPath;

namespace SimpleBGCProtocol
{
    /// <summary>
    /// One instance owns one serial connection and one reading thread. All board and profile values
    /// live in change-notifying properties, so a UI can bind to them directly. Property
    /// notifications are raised on whichever thread assigns the value, which for parsed packets is
    /// the reading loop, not the UI thread.
    /// </summary>
    public class BGCCore : INotifyPropertyChanged
    {
        #region Events and member

        /// <summary>
        /// Raised with the full text of an exception that escapes the reading loop. Handlers run
        /// through RunOnUIThread, so they execute on the UI context when one was supplied to the
        /// constructor.
        /// </summary>
        public event EventHandler<MessageCreatedEventArgs> MessageCreated;
        /// <summary>
        /// Raised at most once per reading loop. It fires when the loop is still meant to run
        /// (CommOK true) but finds the port closed; the loop then stops and reads nothing more.
        /// </summary>
        public event EventHandler ConnectionBroken;

        /// <summary>
        /// Context captured from the caller of the constructor. RunOnUIThread compares it with the
        /// current context and posts the two custom events to it, so MessageCreated and
        /// ConnectionBroken handlers can touch UI objects.
        /// </summary>
        private SynchronizationContext _uiSyncContext;
        /// <summary>
        /// Created unstarted in the constructor and started by ConnectAsync. A Thread object can be
        /// started only once, so each BGCCore instance can run its reading loop through
        /// ConnectAsync a single time.
        /// </summary>
        private Thread myCommThread;
        /// <summary>
        /// Loop flag for StartReadingPacketsAsync. ConnectAsync sets it to true and Disconnect sets
        /// it to false. The loop tests it only between packets, so clearing it ends the loop after
        /// the read in progress returns.
        /// </summary>
        private bool CommOK = true;

        /// <summary>
        /// Built in the constructor from the port name and baud rate, but not opened there.
        /// IsConnected, ReadPacketAsync and SendCommand all go through this property, so assigning
        /// a new connection redirects every later read and write.
        /// </summary>
        public SerialPortConnection Connection { get; set; }
        /// <summary>
        /// Re-reads Connection.IsOpen on every access. The reading loop checks it before each
        /// packet, and SendCommand checks it before each write; it throws if Connection has been
        /// set to null.
        /// </summary>
        public bool IsConnected { get { return Connection.IsOpen; } }

        #endregion

        #region Board Info

        /// <summary>
        /// Filled only by AnalyzeBoardInfoPacket. Like every property here, the setter compares
        /// with the stored value first, so assigning an equal string stores nothing and raises no
        /// PropertyChanged.
        /// </summary>
        public string BoardVersion
        {
            get { return _boardVersion; }
            set
            {
                if (_boardVersion != value)
                {
                    _boardVersion = value;
                    OnPropertyChanged("BoardVersion");
                }
            }
        }
        /// <summary>
        /// Formatted text such as "2.41b7", built in AnalyzeBoardInfoPacket from a single numeric
        /// field of the board-info reply.
        /// </summary>
        public string FirmWareVersion
        {
            get { return _firmWareVersion; }
            set
            {
                if (_firmWareVersion != value)
                {
                    _firmWareVersion = value;
                    OnPropertyChanged("FirmWareVersion");
                }
            }
        }

        /// <summary>
        /// Every received packet keeps its 4-byte header (start character, command, length, header
        /// checksum) and its trailing body checksum. Offset 4 with length packet.Length - 5
        /// therefore selects only the payload. For example, a 10-byte packet yields the 5 payload
        /// bytes at indexes 4 to 8.
        /// </summary>
        private void AnalyzeBoardInfoPacket(byte[] packet)
        {
            BGCProtocol.SBGC_cmd_board_info boardinfo = BGCProtocol.BytesToStruct<BGCProtocol.SBGC_cmd_board_info>(packet, 4, packet.Length - 5);
            // Dividing by 10.0 forces floating-point division, and "f1" keeps one decimal place. A
            // raw 30 becomes "3.0" and 31 becomes "3.1". The decimal separator follows the current
            // culture.
            BoardVersion = (boardinfo.BOARD_VER / 10.0).ToString("f1");
            // For an integral field, the value is split into three parts by integer division. With
            // 2417: 2417 / 1000 = 2, 2417 % 1000 / 10 = 41 and 2417 % 10 = 7, giving "2.41b7".
            // With 1005 the middle part is 0, giving "1.0b5".
            FirmWareVersion = (boardinfo.FIRMWARE_VER / 1000).ToString() + "." + (boardinfo.FIRMWARE_VER % 1000 / 10).ToString() + "b" + (boardinfo.FIRMWARE_VER % 10).ToString();
        }

        private string _boardVersion;
        private string _firmWareVersion;

        #endregion

        #region Params

        /// <summary>
        /// Copies every field of a parameters reply into the matching property. Each byte flag
        /// becomes a bool through != 0. Frame_AXIS_Top, Frame_AXIS_Right, Frame_IMU_Position and
        /// CUR_IMU_Type are not part of this struct, so a parameters reply leaves them unchanged.
        /// </summary>
        private void AnalyzeParamsPacket(byte[] packet)
        {
            // Same payload slicing as the board-info parser: skip the 4 header bytes and drop the
            // final checksum byte.
            BGCProtocol.SBGC_cmd_read_params profile = BGCProtocol.BytesToStruct<BGCProtocol.SBGC_cmd_read_params>(packet, 4, packet.Length - 5);

            // Records which profile this reply describes. WriteParams does not read this property
            // back; it takes the target profile from its own argument.
            Profole_ID = profile.PROFILE_ID;

            Roll_P = profile.ROLL_P;
            Roll_I = profile.ROLL_I;
            Roll_D = profile.ROLL_D;
            Roll_Power = profile.ROLL_POWER;
            // Any nonzero byte reads as true, so a stored 2 shows as inverted. WriteParams always
            // sends it back as exactly 1.
            Roll_Invert = profile.ROLL_INVERT != 0;
            Roll_Poles = profile.ROLL_POLES;

            Pitch_P = profile.PITCH_P;
            Pitch_I = profile.PITCH_I;
            Pitch_D = profile.PITCH_D;
            Pitch_Power = profile.PITCH_POWER;
            Pitch_Invert = profile.PITCH_INVERT != 0;
            Pitch_Poles = profile.PITCH_POLES;

            Yaw_P = profile.YAW_P;
            Yaw_I = profile.YAW_I;
            Yaw_D = profile.YAW_D;
            Yaw_Power = profile.YAW_POWER;
            Yaw_Invert = profile.YAW_INVERT != 0;
            Yaw_Poles = profile.YAW_POLES;

            Acc_Limiter = profile.ACC_LIMITER;

            // These gains can be negative. WriteParams casts them to sbyte, so only -128 to 127
            // survive a round trip unchanged.
            EXT_FC_Gain_Roll = profile.EXT_FC_GAIN_ROLL;
            EXT_FC_Gain_Pitch = profile.EXT_FC_GAIN_PITCH;

            // Angle limits are copied raw into int properties. WriteParams narrows them back to
            // short, so values outside -32768 to 32767 would wrap when written.
            Roll_RC_Min_Angle = profile.ROLL_RC_MIN_ANGLE;
            Roll_RC_Max_Angle = profile.ROLL_RC_MAX_ANGLE;
            Roll_RC_Mode = profile.ROLL_RC_MODE;
            Roll_RC_LPF = profile.ROLL_RC_LPF;
            Roll_RC_Speed = profile.ROLL_RC_SPEED;
            Roll_RC_Follow = profile.ROLL_RC_FOLLOW;

            Pitch_RC_Min_Angle = profile.PITCH_RC_MIN_ANGLE;
            Pitch_RC_Max_Angle = profile.PITCH_RC_MAX_ANGLE;
            Pitch_RC_Mode = profile.PITCH_RC_MODE;
            Pitch_RC_LPF = profile.PITCH_RC_LPF;
            Pitch_RC_Speed = profile.PITCH_RC_SPEED;
            Pitch_RC_Follow = profile.PITCH_RC_FOLLOW;

            Yaw_RC_Min_Angle = profile.YAW_RC_MIN_ANGLE;
            Yaw_RC_Max_Angle = profile.YAW_RC_MAX_ANGLE;
            Yaw_RC_Mode = profile.YAW_RC_MODE;
            Yaw_RC_LPF = profile.YAW_RC_LPF;
            Yaw_RC_Speed = profile.YAW_RC_SPEED;
            Yaw_RC_Follow = profile.YAW_RC_FOLLOW;

            Gyro_Trust = profile.GYRO_TRUST;
            // USE_MODEL is a byte on the wire, converted with != 0 here and rebuilt as 1 or 0 by
            // WriteParams.
            Use_Model = profile.USE_MODEL != 0;
            PWM_Freq = profile.PWM_FREQ;
            Serial_Speed = profile.SERIAL_SPEED;

            RC_Trim_Roll = profile.RC_TRIM_ROLL;
            RC_Trim_Pitch = profile.RC_TRIM_PITCH;
            RC_Trim_Yaw = profile.RC_TRIM_YAW;

            RC_Deadband = profile.RC_DEADBAND;
            RC_Expo_Rate = profile.RC_EXPO_RATE;
            RC_Virt_Mode = profile.RC_VIRT_MODE;

            RC_MAP_Roll = profile.RC_MAP_ROLL;
            RC_MAP_Pitch = profile.RC_MAP_PITCH;
            RC_MAP_Yaw = profile.RC_MAP_YAW;
            RC_MAP_CMD = profile.RC_MAP_CMD;
            RC_MAP_FC_Roll = profile.RC_MAP_FC_ROLL;
            RC_MAP_FC_Pitch = profile.RC_MAP_FC_PITCH;

            RC_MIX_FC_Roll = profile.RC_MIX_FC_ROLL;
            RC_MIX_FC_Pitch = profile.RC_MIX_FC_PITCH;

            Follow_Mode = profile.FOLLOW_MODE;
            Follow_Deadband = profile.FOLLOW_DEADBAND;
            Follow_Expo_Rate = profile.FOLLOW_EXPO_RATE;

            Follow_Offset_Roll = profile.FOLLOW_OFFSET_ROLL;
            Follow_Offset_Pitch = profile.FOLLOW_OFFSET_PITCH;
            Follow_Offset_Yaw = profile.FOLLOW_OFFSET_YAW;

            AXIS_Top = profile.AXIS_TOP;
            AXIS_Right = profile.AXIS_RIGHT;

            Gyro_LPF = profile.GYRO_LPF;
            // These three flags arrive as bytes. Gyro_Sens is stored in XML as "1"/"0", while the
            // pull-up and skip-calibration flags use "true"/"false".
            Gyro_Sens = profile.GYRO_SENS != 0;
            I2C_Internal_Pullups = profile.I2C_INTERNAL_PULLUPS != 0;
            Skip_Gyro_Calibrate = profile.SKIP_GYRO_CALIB != 0;

            RC_CMD_Low = profile.RC_CMD_LOW;
            RC_CMD_Mid = profile.RC_CMD_MID;
            RC_CMD_High = profile.RC_CMD_HIGH;

            Menu_CMD_1 = profile.MENU_CMD_1;
            Menu_CMD_2 = profile.MENU_CMD_2;
            Menu_CMD_3 = profile.MENU_CMD_3;
            Menu_CMD_4 = profile.MENU_CMD_4;
            Menu_CMD_5 = profile.MENU_CMD_5;
            Menu_CMD_Long = profile.MENU_CMD_LONG;

            Output_Roll = profile.OUTPUT_ROLL;
            Output_Pitch = profile.OUTPUT_PITCH;
            Output_Yaw = profile.OUTPUT_YAW;

            Battery_Threshold_Alarm = profile.BAT_THRESHOLD_ALARM;
            Battery_Threshold_Motors = profile.BAT_THRESHOLD_MOTORS;
            Battery_Compensate_Ref = profile.BAT_COMP_REF;
            Beeper_Modes = profile.BEEPER_MODES;

            Follow_Roll_MIX_Start = profile.FOLLOW_ROLL_MIX_START;
            Follow_Roll_MIX_Range = profile.FOLLOW_ROLL_MIX_RANGE;

            Booster_Power_Roll = profile.BOOSTER_POWER_ROLL;
            Booster_Power_Pitch = profile.BOOSTER_POWER_PITCH;
            Booster_Power_Yaw = profile.BOOSTER_POWER_YAW;

            Follow_Speed_Roll = profile.FOLLOW_SPEED_ROLL;
            Follow_Speed_Pitch = profile.FOLLOW_SPEED_PITCH;
            Follow_Speed_Yaw = profile.FOLLOW_SPEED_YAW;

            Frame_Angle_From_Motors = profile.FRAME_ANGLE_FROM_MOTORS != 0;

            // The current profile number is also overwritten by every realtime-data reply, so it
            // tracks the board's active profile, not the one that was just read.
            CUR_Profile_ID = profile.CUR_PROFILE_ID;
        }

        /// <summary>
        /// Holds the profile number reported in the last parameters reply. It is neither saved to
        /// XML nor sent by WriteParams.
        /// </summary>
        public int Profole_ID
        {
            get { return _profile_ID; }
            set
            {
                if (_profile_ID != value)
                {
                    _profile_ID = value;
                    OnPropertyChanged("Profole_ID");
                }
            }
        }
        /// <summary>
        /// Written by both AnalyzeParamsPacket and AnalyzeRealtimeDataPacket. WriteParams sends the
        /// last value seen as CUR_PROFILE_ID.
        /// </summary>
        public int CUR_Profile_ID
        {
            get { return _CUR_Profile_ID; }
            set
            {
                if (_CUR_Profile_ID != value)
                {
                    _CUR_Profile_ID = value;
                    OnPropertyChanged("CUR_Profile_ID");
                }
            }
        }

        /// <summary>
        /// The PID gains are exposed as int for binding, but WriteParams casts each to byte. In the
        /// default unchecked context, 260 becomes 4 and -1 becomes 255.
        /// </summary>
        public int Roll_P
        {
            get { return _roll_P; }
            set
            {
                if (_roll_P != value)
                {
                    _roll_P = value;
                    OnPropertyChanged("Roll_P");
                }
            }
        }
        public int Roll_I
        {
            get { return _roll_I; }
            set
            {
                if (_roll_I != value)
                {
                    _roll_I = value;
                    OnPropertyChanged("Roll_I");
                }
            }
        }
        public int Roll_D
        {
            get { return _roll_D; }
            set
            {
                if (_roll_D != value)
                {
                    _roll_D = value;
                    OnPropertyChanged("Roll_D");
                }
            }
        }
        public int Pitch_P
        {
            get { return _pitch_P; }
            set
            {
                if (_pitch_P != value)
                {
                    _pitch_P = value;
                    OnPropertyChanged("Pitch_P");
                }
            }
        }
        public int Pitch_I
        {
            get { return _pitch_I; }
            set
            {
                if (_pitch_I != value)
                {
                    _pitch_I = value;
                    OnPropertyChanged("Pitch_I");
                }
            }
        }
        public int Pitch_D
        {
            get { return _pitch_D; }
            set
            {
                if (_pitch_D != value)
                {
                    _pitch_D = value;
                    OnPropertyChanged("Pitch_D");
                }
            }
        }
        public int Yaw_P
        {
            get { return _yaw_P; }
            set
            {
                if (_yaw_P != value)
                {
                    _yaw_P = value;
                    OnPropertyChanged("Yaw_P");
                }
            }
        }
        public int Yaw_I
        {
            get { return _yaw_I; }
            set
            {
                if (_yaw_I != value)
                {
                    _yaw_I = value;
                    OnPropertyChanged("Yaw_I");
                }
            }
        }
        public int Yaw_D
        {
            get { return _yaw_D; }
            set
            {
                if (_yaw_D != value)
                {
                    _yaw_D = value;
                    OnPropertyChanged("Yaw_D");
                }
            }
        }

        /// <summary>
        /// Saved to XML under the element name angleAccLimit, and sent to the board as a byte.
        /// </summary>
        public int Acc_Limiter
        {
            get { return _acc_Limiter; }
            set
            {
                if (_acc_Limiter != value)
                {
                    _acc_Limiter = value;
                    OnPropertyChanged("Acc_Limiter");
                }
            }
        }

        public int Roll_Power
        {
            get { return _roll_Power; }
            set
            {
                if (_roll_Power != value)
                {
                    _roll_Power = value;
                    OnPropertyChanged("Roll_Power");
                }
            }
        }
        /// <summary>
        /// Saved to XML as a "boolean" element holding "true" or "false". When reading, only the
        /// exact lowercase "true" turns it on.
        /// </summary>
        public bool Roll_Invert
        {
            get { return _roll_Invert; }
            set
            {
                if (_roll_Invert != value)
                {
                    _roll_Invert = value;
                    OnPropertyChanged("Roll_Invert");
                }
            }
        }
        public int Roll_Poles
        {
            get { return _roll_Poles; }
            set
            {
                if (_roll_Poles != value)
                {
                    _roll_Poles = value;
                    OnPropertyChanged("Roll_Poles");
                }
            }
        }
        public int Pitch_Power
        {
            get { return _pitch_Power; }
            set
            {
                if (_pitch_Power != value)
                {
                    _pitch_Power = value;
                    OnPropertyChanged("Pitch_Power");
                }
            }
        }
        public bool Pitch_Invert
        {
            get { return _pitch_Invert; }
            set
            {
                if (_pitch_Invert != value)
                {
                    _pitch_Invert = value;
                    OnPropertyChanged("Pitch_Invert");
                }
            }
        }
        public int Pitch_Poles
        {
            get { return _pitch_Poles; }
            set
            {
                if (_pitch_Poles != value)
                {
                    _pitch_Poles = value;
                    OnPropertyChanged("Pitch_Poles");
                }
            }
        }
        public int Yaw_Power
        {
            get { return _yaw_Power; }
            set
            {
                if (_yaw_Power != value)
                {
                    _yaw_Power = value;
                    OnPropertyChanged("Yaw_Power");
                }
            }
        }
        public bool Yaw_Invert
        {
            get { return _yaw_Invert; }
            set
            {
                if (_yaw_Invert != value)
                {
                    _yaw_Invert = value;
                    OnPropertyChanged("Yaw_Invert");
                }
            }
        }
        public int Yaw_Poles
        {
            get { return _yaw_Poles; }
            set
            {
                if (_yaw_Poles != value)
                {
                    _yaw_Poles = value;
                    OnPropertyChanged("Yaw_Poles");
                }
            }
        }

        /// <summary>
        /// The booster powers follow the main power settings in the profile XML (child element 5)
        /// and are sent as bytes.
        /// </summary>
        public int Booster_Power_Roll
        {
            get { return _booster_Power_Roll; }
            set
            {
                if (_booster_Power_Roll != value)
                {
                    _booster_Power_Roll = value;
                    OnPropertyChanged("Booster_Power_Roll");
                }
            }
        }
        public int Booster_Power_Pitch
        {
            get { return _booster_Power_Pitch; }
            set
            {
                if (_booster_Power_Pitch != value)
                {
                    _booster_Power_Pitch = value;
                    OnPropertyChanged("Booster_Power_Pitch");
                }
            }
        }
        public int Booster_Power_Yaw
        {
            get { return _booster_Power_Yaw; }
            set
            {
                if (_booster_Power_Yaw != value)
                {
                    _booster_Power_Yaw = value;
                    OnPropertyChanged("Booster_Power_Yaw");
                }
            }
        }

        /// <summary>
        /// Sent as sbyte, so 200 wraps to -56 and -129 wraps to 127 in an unchecked cast.
        /// </summary>
        public int EXT_FC_Gain_Roll
        {
            get { return _EXT_FC_Gain_Roll; }
            set
            {
                if (_EXT_FC_Gain_Roll != value)
                {
                    _EXT_FC_Gain_Roll = value;
                    OnPropertyChanged("EXT_FC_Gain_Roll");
                }
            }
        }
        public int EXT_FC_Gain_Pitch
        {
            get { return _EXT_FC_Gain_Pitch; }
            set
            {
                if (_EXT_FC_Gain_Pitch != value)
                {
                    _EXT_FC_Gain_Pitch = value;
                    OnPropertyChanged("EXT_FC_Gain_Pitch");
                }
            }
        }

        /// <summary>
        /// Loaded from XML with ConvertStringToBoolean, so only "true" enables it, and sent to the
        /// board as 1 or 0.
        /// </summary>
        public bool Skip_Gyro_Calibrate
        {
            get { return _skip_Gyro_Calibrate; }
            set
            {
                if (_skip_Gyro_Calibrate != value)
                {
                    _skip_Gyro_Calibrate = value;
                    OnPropertyChanged("Skip_Gyro_Calibrate");
                }
            }
        }

        /// <summary>
        /// Read from the board and from XML, and sent as sbyte. Negative values such as -3 are
        /// therefore carried through intact.
        /// </summary>
        public int AXIS_Top
        {
            get { return _AXIS_Top; }
            set
            {
                if (_AXIS_Top != value)
                {
                    _AXIS_Top = value;
                    OnPropertyChanged("AXIS_Top");
                }
            }
        }
        public int AXIS_Right
        {
            get { return _AXIS_Right; }
            set
            {
                if (_AXIS_Right != value)
                {
                    _AXIS_Right = value;
                    OnPropertyChanged("AXIS_Right");
                }
            }
        }
        /// <summary>
        /// Starts at 1 through its backing field initializer. Only ReadProfile or an outside caller
        /// changes it, and WriteParams never sends it; it travels only through the XML file.
        /// </summary>
        public int Frame_AXIS_Top
        {
            get { return _Frame_AXIS_Top; }
            set
            {
                if (_Frame_AXIS_Top != value)
                {
                    _Frame_AXIS_Top = value;
                    OnPropertyChanged("Frame_AXIS_Top");
                }
            }
        }
        /// <summary>
        /// Starts at -3 and, like Frame_AXIS_Top, is kept in the XML profile but never packed into
        /// a parameters write.
        /// </summary>
        public int Frame_AXIS_Right
        {
            get { return _Frame_AXIS_Right; }
            set
            {
                if (_Frame_AXIS_Right != value)
                {
                    _Frame_AXIS_Right = value;
                    OnPropertyChanged("Frame_AXIS_Right");
                }
            }
        }
        /// <summary>
        /// No parser or profile loader in this class assigns it, so it changes only when outside
        /// code sets it. It is not saved by WriteProfile.
        /// </summary>
        public int Frame_IMU_Position
        {
            get { return _Frame_IMU_Position; }
            set
            {
                if (_Frame_IMU_Position != value)
                {
                    _Frame_IMU_Position = value;
                    OnPropertyChanged("Frame_IMU_Position");
                }
            }
        }
        /// <summary>
        /// Not set by any packet parser and not included in the XML profile; it keeps whatever
        /// outside code assigns.
        /// </summary>
        public int CUR_IMU_Type
        {
            get { return _CUR_IMU_Type; }
            set
            {
                if (_CUR_IMU_Type != value)
                {
                    _CUR_IMU_Type = value;
                    OnPropertyChanged("CUR_IMU_Type");
                }
            }
        }

        public int RC_Virt_Mode
        {
            get { return _RC_Virt_Mode; }
            set
            {
                if (_RC_Virt_Mode != value)
                {
                    _RC_Virt_Mode = value;
                    OnPropertyChanged("RC_Virt_Mode");
                }
            }
        }

        /// <summary>
        /// The six RC mapping values are stored in XML in the order roll, pitch, yaw, command, FC
        /// roll, FC pitch, and each is sent to the board as a byte.
        /// </summary>
        public int RC_MAP_Roll
        {
            get { return _RC_MAP_Roll; }
            set
            {
                if (_RC_MAP_Roll != value)
                {
                    _RC_MAP_Roll = value;
                    OnPropertyChanged("RC_MAP_Roll");
                }
            }
        }
        public int RC_MAP_Pitch
        {
            get { return _RC_MAP_Pitch; }
            set
            {
                if (_RC_MAP_Pitch != value)
                {
                    _RC_MAP_Pitch = value;
                    OnPropertyChanged("RC_MAP_Pitch");
                }
            }
        }
        public int RC_MAP_Yaw
        {
            get { return _RC_MAP_Yaw; }
            set
            {
                if (_RC_MAP_Yaw != value)
                {
                    _RC_MAP_Yaw = value;
                    OnPropertyChanged("RC_MAP_Yaw");
                }
            }
        }
        public int RC_MAP_CMD
        {
            get { return _RC_MAP_CMD; }
            set
            {
                if (_RC_MAP_CMD != value)
                {
                    _RC_MAP_CMD = value;
                    OnPropertyChanged("RC_MAP_CMD");
                }
            }
        }
        public int RC_MAP_FC_Roll
        {
            get { return _RC_MAP_FC_Roll; }
            set
            {
                if (_RC_MAP_FC_Roll != value)
                {
                    _RC_MAP_FC_Roll = value;
                    OnPropertyChanged("RC_MAP_FC_Roll");
                }
            }
        }
        public int RC_MAP_FC_Pitch
        {
            get { return _RC_MAP_FC_Pitch; }
            set
            {
                if (_RC_MAP_FC_Pitch != value)
                {
                    _RC_MAP_FC_Pitch = value;
                    OnPropertyChanged("RC_MAP_FC_Pitch");
                }
            }
        }

        /// <summary>
        /// The low, mid and high RC command slots travel together as the rcCmd group in XML
        /// (board-params child 8).
        /// </summary>
        public int RC_CMD_Low
        {
            get { return _RC_CMD_Low; }
            set
            {
                if (_RC_CMD_Low != value)
                {
                    _RC_CMD_Low = value;
                    OnPropertyChanged("RC_CMD_Low");
                }
            }
        }
        public int RC_CMD_Mid
        {
            get { return _RC_CMD_Mid; }
            set
            {
                if (_RC_CMD_Mid != value)
                {
                    _RC_CMD_Mid = value;
                    OnPropertyChanged("RC_CMD_Mid");
                }
            }
        }
        public int RC_CMD_High
        {
            get { return _RC_CMD_High; }
            set
            {
                if (_RC_CMD_High != value)
                {
                    _RC_CMD_High = value;
                    OnPropertyChanged("RC_CMD_High");
                }
            }
        }

        public int RC_MIX_FC_Roll
        {
            get { return _RC_MIX_FC_Roll; }
            set
            {
                if (_RC_MIX_FC_Roll != value)
                {
                    _RC_MIX_FC_Roll = value;
                    OnPropertyChanged("RC_MIX_FC_Roll");
                }
            }
        }
        public int RC_MIX_FC_Pitch
        {
            get { return _RC_MIX_FC_Pitch; }
            set
            {
                if (_RC_MIX_FC_Pitch != value)
                {
                    _RC_MIX_FC_Pitch = value;
                    OnPropertyChanged("RC_MIX_FC_Pitch");
                }
            }
        }

        /// <summary>
        /// Sent as short. An int such as 40000 would wrap to -25536, so the useful range is that of
        /// a 16-bit signed value.
        /// </summary>
        public int Roll_RC_Min_Angle
        {
            get { return _roll_RC_Min_Angle; }
            set
            {
                if (_roll_RC_Min_Angle != value)
                {
                    _roll_RC_Min_Angle = value;
                    OnPropertyChanged("Roll_RC_Min_Angle");
                }
            }
        }
        public int Roll_RC_Max_Angle
        {
            get { return _roll_RC_Max_Angle; }
            set
            {
                if (_roll_RC_Max_Angle != value)
                {
                    _roll_RC_Max_Angle = value;
                    OnPropertyChanged("Roll_RC_Max_Angle");
                }
            }
        }
        public int Roll_RC_Mode
        {
            get { return _roll_RC_Mode; }
            set
            {
                if (_roll_RC_Mode != value)
                {
                    _roll_RC_Mode = value;
                    OnPropertyChanged("Roll_RC_Mode");
                }
            }
        }
        public int Roll_RC_Speed
        {
            get { return _roll_RC_Speed; }
            set
            {
                if (_roll_RC_Speed != value)
                {
                    _roll_RC_Speed = value;
                    OnPropertyChanged("Roll_RC_Speed");
                }
            }
        }
        public int Roll_RC_LPF
        {
            get { return _roll_RC_LPF; }
            set
            {
                if (_roll_RC_LPF != value)
                {
                    _roll_RC_LPF = value;
                    OnPropertyChanged("Roll_RC_LPF");
                }
            }
        }
        public int Pitch_RC_Min_Angle
        {
            get { return _pitch_RC_Min_Angle; }
            set
            {
                if (_pitch_RC_Min_Angle != value)
                {
                    _pitch_RC_Min_Angle = value;
                    OnPropertyChanged("Pitch_RC_Min_Angle");
                }
            }
        }
        public int Pitch_RC_Max_Angle
        {
            get { return _pitch_RC_Max_Angle; }
            set
            {
                if (_pitch_RC_Max_Angle != value)
                {
                    _pitch_RC_Max_Angle = value;
                    OnPropertyChanged("Pitch_RC_Max_Angle");
                }
            }
        }
        public int Pitch_RC_Mode
        {
            get { return _pitch_RC_Mode; }
            set
            {
                if (_pitch_RC_Mode != value)
                {
                    _pitch_RC_Mode = value;
                    OnPropertyChanged("Pitch_RC_Mode");
                }
            }
        }
        public int Pitch_RC_Speed
        {
            get { return _pitch_RC_Speed; }
            set
            {
                if (_pitch_RC_Speed != value)
                {
                    _pitch_RC_Speed = value;
                    OnPropertyChanged("Pitch_RC_Speed");
                }
            }
        }
        public int Pitch_RC_LPF
        {
            get { return _pitch_RC_LPF; }
            set
            {
                if (_pitch_RC_LPF != value)
                {
                    _pitch_RC_LPF = value;
                    OnPropertyChanged("Pitch_RC_LPF");
                }
            }
        }
        public int Yaw_RC_Min_Angle
        {
            get { return _yaw_RC_Min_Angle; }
            set
            {
                if (_yaw_RC_Min_Angle != value)
                {
                    _yaw_RC_Min_Angle = value;
                    OnPropertyChanged("Yaw_RC_Min_Angle");
                }
            }
        }
        public int Yaw_RC_Max_Angle
        {
            get { return _yaw_RC_Max_Angle; }
            set
            {
                if (_yaw_RC_Max_Angle != value)
                {
                    _yaw_RC_Max_Angle = value;
                    OnPropertyChanged("Yaw_RC_Max_Angle");
                }
            }
        }
        public int Yaw_RC_Mode
        {
            get { return _yaw_RC_Mode; }
            set
            {
                if (_yaw_RC_Mode != value)
                {
                    _yaw_RC_Mode = value;
                    OnPropertyChanged("Yaw_RC_Mode");
                }
            }
        }
        public int Yaw_RC_Speed
        {
            get { return _yaw_RC_Speed; }
            set
            {
                if (_yaw_RC_Speed != value)
                {
                    _yaw_RC_Speed = value;
                    OnPropertyChanged("Yaw_RC_Speed");
                }
            }
        }
        public int Yaw_RC_LPF
        {
            get { return _yaw_RC_LPF; }
            set
            {
                if (_yaw_RC_LPF != value)
                {
                    _yaw_RC_LPF = value;
                    OnPropertyChanged("Yaw_RC_LPF");
                }
            }
        }

        public int Roll_RC_Follow
        {
            get { return _roll_RC_Follow; }
            set
            {
                if (_roll_RC_Follow != value)
                {
                    _roll_RC_Follow = value;
                    OnPropertyChanged("Roll_RC_Follow");
                }
            }
        }
        public int Pitch_RC_Follow
        {
            get { return _pitch_RC_Follow; }
            set
            {
                if (_pitch_RC_Follow != value)
                {
                    _pitch_RC_Follow = value;
                    OnPropertyChanged("Pitch_RC_Follow");
                }
            }
        }
        public int Yaw_RC_Follow
        {
            get { return _yaw_RC_Follow; }
            set
            {
                if (_yaw_RC_Follow != value)
                {
                    _yaw_RC_Follow = value;
                    OnPropertyChanged("Yaw_RC_Follow");
                }
            }
        }

        /// <summary>
        /// A single-value profile element (profile child 15), parsed with int.Parse and sent as a
        /// byte.
        /// </summary>
        public int Gyro_Trust
        {
            get { return _gyro_Trust; }
            set
            {
                if (_gyro_Trust != value)
                {
                    _gyro_Trust = value;
                    OnPropertyChanged("Gyro_Trust");
                }
            }
        }
        public bool Use_Model
        {
            get { return _use_Model; }
            set
            {
                if (_use_Model != value)
                {
                    _use_Model = value;
                    OnPropertyChanged("Use_Model");
                }
            }
        }
        public int PWM_Freq
        {
            get { return _pwm_Freq; }
            set
            {
                if (_pwm_Freq != value)
                {
                    _pwm_Freq = value;
                    OnPropertyChanged("PWM_Freq");
                }
            }
        }
        /// <summary>
        /// A single-value profile element (profile child 18). It is a setting stored and sent as a
        /// byte, not the baud rate this class opens the port with.
        /// </summary>
        public int Serial_Speed
        {
            get { return _serial_Speed; }
            set
            {
                if (_serial_Speed != value)
                {
                    _serial_Speed = value;
                    OnPropertyChanged("Serial_Speed");
                }
            }
        }

        public int Output_Roll
        {
            get { return _output_Roll; }
            set
            {
                if (_output_Roll != value)
                {
                    _output_Roll = value;
                    OnPropertyChanged("Output_Roll");
                }
            }
        }
        public int Output_Pitch
        {
            get { return _output_Pitch; }
            set
            {
                if (_output_Pitch != value)
                {
                    _output_Pitch = value;
                    OnPropertyChanged("Output_Pitch");
                }
            }
        }
        public int Output_Yaw
        {
            get { return _output_Yaw; }
            set
            {
                if (_output_Yaw != value)
                {
                    _output_Yaw = value;
                    OnPropertyChanged("Output_Yaw");
                }
            }
        }

        /// <summary>
        /// The trims are sent as sbyte, so each must stay within -128 to 127 to round-trip
        /// unchanged.
        /// </summary>
        public int RC_Trim_Roll
        {
            get { return _RC_Trim_Roll; }
            set
            {
                if (_RC_Trim_Roll != value)
                {
                    _RC_Trim_Roll = value;
                    OnPropertyChanged("RC_Trim_Roll");
                }
            }
        }
        public int RC_Trim_Pitch
        {
            get { return _RC_Trim_Pitch; }
            set
            {
                if (_RC_Trim_Pitch != value)
                {
                    _RC_Trim_Pitch = value;
                    OnPropertyChanged("RC_Trim_Pitch");
                }
            }
        }
        public int RC_Trim_Yaw
        {
            get { return _RC_Trim_Yaw; }
            set
            {
                if (_RC_Trim_Yaw != value)
                {
                    _RC_Trim_Yaw = value;
                    OnPropertyChanged("RC_Trim_Yaw");
                }
            }
        }

        public int RC_Deadband
        {
            get { return _RC_Deadband; }
            set
            {
                if (_RC_Deadband != value)
                {
                    _RC_Deadband = value;
                    OnPropertyChanged("RC_Deadband");
                }
            }
        }
        public int RC_Expo_Rate
        {
            get { return _RC_Expo_Rate; }
            set
            {
                if (_RC_Expo_Rate != value)
                {
                    _RC_Expo_Rate = value;
                    OnPropertyChanged("RC_Expo_Rate");
                }
            }
        }

        public int Gyro_LPF
        {
            get { return _Gyro_LPF; }
            set
            {
                if (_Gyro_LPF != value)
                {
                    _Gyro_LPF = value;
                    OnPropertyChanged("Gyro_LPF");
                }
            }
        }
        /// <summary>
        /// Uses numeric text in XML: ConvertNumberToBoolean accepts only "1" as true, and
        /// ConvertBooleanToNumber writes "1" or "0".
        /// </summary>
        public bool Gyro_Sens
        {
            get { return _Gyro_Sens; }
            set
            {
                if (_Gyro_Sens != value)
                {
                    _Gyro_Sens = value;
                    OnPropertyChanged("Gyro_Sens");
                }
            }
        }
        public bool I2C_Internal_Pullups
        {
            get { return _I2C_Internal_Pullups; }
            set
            {
                if (_I2C_Internal_Pullups != value)
                {
                    _I2C_Internal_Pullups = value;
                    OnPropertyChanged("I2C_Internal_Pullups");
                }
            }
        }

        /// <summary>
        /// The six menu command slots are stored in XML in order 1 to 5 followed by the long-press
        /// slot, under board-params child 9.
        /// </summary>
        public int Menu_CMD_1
        {
            get { return _menu_CMD_1; }
            set
            {
                if (_menu_CMD_1 != value)
                {
                    _menu_CMD_1 = value;
                    OnPropertyChanged("Menu_CMD_1");
                }
            }
        }
        public int Menu_CMD_2
        {
            get { return _menu_CMD_2; }
            set
            {
                if (_menu_CMD_2 != value)
                {
                    _menu_CMD_2 = value;
                    OnPropertyChanged("Menu_CMD_2");
                }
            }
        }
        public int Menu_CMD_3
        {
            get { return _menu_CMD_3; }
            set
            {
                if (_menu_CMD_3 != value)
                {
                    _menu_CMD_3 = value;
                    OnPropertyChanged("Menu_CMD_3");
                }
            }
        }
        public int Menu_CMD_4
        {
            get { return _menu_CMD_4; }
            set
            {
                if (_menu_CMD_4 != value)
                {
                    _menu_CMD_4 = value;
                    OnPropertyChanged("Menu_CMD_4");
                }
            }
        }
        public int Menu_CMD_5
        {
            get { return _menu_CMD_5; }
            set
            {
                if (_menu_CMD_5 != value)
                {
                    _menu_CMD_5 = value;
                    OnPropertyChanged("Menu_CMD_5");
                }
            }
        }
        public int Menu_CMD_Long
        {
            get { return _menu_CMD_Long; }
            set
            {
                if (_menu_CMD_Long != value)
                {
                    _menu_CMD_Long = value;
                    OnPropertyChanged("Menu_CMD_Long");
                }
            }
        }

        /// <summary>
        /// The battery settings are sent as short, unlike most profile values, which go out as
        /// bytes.
        /// </summary>
        public int Battery_Threshold_Alarm
        {
            get { return _battery_Threshold_Alarm; }
            set
            {
                if (_battery_Threshold_Alarm != value)
                {
                    _battery_Threshold_Alarm = value;
                    OnPropertyChanged("Battery_Threshold_Alarm");
                }
            }
        }
        public int Battery_Threshold_Motors
        {
            get { return _battery_Threshold_Motors; }
            set
            {
                if (_battery_Threshold_Motors != value)
                {
                    _battery_Threshold_Motors = value;
                    OnPropertyChanged("Battery_Threshold_Motors");
                }
            }
        }
        public int Battery_Compensate_Ref
        {
            get { return _battery_Compensate_Ref; }
            set
            {
                if (_battery_Compensate_Ref != value)
                {
                    _battery_Compensate_Ref = value;
                    OnPropertyChanged("Battery_Compensate_Ref");
                }
            }
        }
        public int Beeper_Modes
        {
            get { return _beeper_Modes; }
            set
            {
                if (_beeper_Modes != value)
                {
                    _beeper_Modes = value;
                    OnPropertyChanged("Beeper_Modes");
                }
            }
        }

        public int Follow_Mode
        {
            get { return _follow_Mode; }
            set
            {
                if (_follow_Mode != value)
                {
                    _follow_Mode = value;
                    OnPropertyChanged("Follow_Mode");
                }
            }
        }
        public int Follow_Deadband
        {
            get { return _follow_Deadband; }
            set
            {
                if (_follow_Deadband != value)
                {
                    _follow_Deadband = value;
                    OnPropertyChanged("Follow_Deadband");
                }
            }
        }
        public int Follow_Expo_Rate
        {
            get { return _follow_Expo_Rate; }
            set
            {
                if (_follow_Expo_Rate != value)
                {
                    _follow_Expo_Rate = value;
                    OnPropertyChanged("Follow_Expo_Rate");
                }
            }
        }
        /// <summary>
        /// The last profile XML element (child 31), and sent to the board as 1 or 0.
        /// </summary>
        public bool Frame_Angle_From_Motors
        {
            get { return _frame_Angle_From_Motors; }
            set
            {
                if (_frame_Angle_From_Motors != value)
                {
                    _frame_Angle_From_Motors = value;
                    OnPropertyChanged("Frame_Angle_From_Motors");
                }
            }
        }
        public int Follow_Roll_MIX_Start
        {
            get { return _follow_Roll_MIX_Start; }
            set
            {
                if (_follow_Roll_MIX_Start != value)
                {
                    _follow_Roll_MIX_Start = value;
                    OnPropertyChanged("Follow_Roll_MIX_Start");
                }
            }
        }
        public int Follow_Roll_MIX_Range
        {
            get { return _follow_Roll_MIX_Range; }
            set
            {
                if (_follow_Roll_MIX_Range != value)
                {
                    _follow_Roll_MIX_Range = value;
                    OnPropertyChanged("Follow_Roll_MIX_Range");
                }
            }
        }

        /// <summary>
        /// The follow offsets live under board-params child 11 in XML, not under profile, and are
        /// sent as sbyte.
        /// </summary>
        public int Follow_Offset_Roll
        {
            get { return _follow_Offset_Roll; }
            set
            {
                if (_follow_Offset_Roll != value)
                {
                    _follow_Offset_Roll = value;
                    OnPropertyChanged("Follow_Offset_Roll");
                }
            }
        }
        public int Follow_Offset_Pitch
        {
            get { return _follow_Offset_Pitch; }
            set
            {
                if (_follow_Offset_Pitch != value)
                {
                    _follow_Offset_Pitch = value;
                    OnPropertyChanged("Follow_Offset_Pitch");
                }
            }
        }
        public int Follow_Offset_Yaw
        {
            get { return _follow_Offset_Yaw; }
            set
            {
                if (_follow_Offset_Yaw != value)
                {
                    _follow_Offset_Yaw = value;
                    OnPropertyChanged("Follow_Offset_Yaw");
                }
            }
        }

        public int Follow_Speed_Roll
        {
            get { return _follow_Speed_Roll; }
            set
            {
                if (_follow_Speed_Roll != value)
                {
                    _follow_Speed_Roll = value;
                    OnPropertyChanged("Follow_Speed_Roll");
                }
            }
        }
        public int Follow_Speed_Pitch
        {
            get { return _follow_Speed_Pitch; }
            set
            {
                if (_follow_Speed_Pitch != value)
                {
                    _follow_Speed_Pitch = value;
                    OnPropertyChanged("Follow_Speed_Pitch");
                }
            }
        }
        public int Follow_Speed_Yaw
        {
            get { return _follow_Speed_Yaw; }
            set
            {
                if (_follow_Speed_Yaw != value)
                {
                    _follow_Speed_Yaw = value;
                    OnPropertyChanged("Follow_Speed_Yaw");
                }
            }
        }

        /// <summary>
        /// The backing fields start at 0 or false. They hold these defaults until a parameters
        /// reply or a profile load assigns them, except the two frame-axis fields, which are
        /// initialized near ReadPacketAsync.
        /// </summary>
        private int _profile_ID;
        private int _CUR_Profile_ID;
        private int _roll_P;
        private int _roll_I;
        private int _roll_D;
        private int _pitch_P;
        private int _pitch_I;
        private int _pitch_D;
        private int _yaw_P;
        private int _yaw_I;
        private int _yaw_D;
        private int _acc_Limiter;
        private int _roll_Power;
        private bool _roll_Invert;
        private int _roll_Poles;
        private int _pitch_Power;
        private bool _pitch_Invert;
        private int _pitch_Poles;
        private int _yaw_Power;
        private bool _yaw_Invert;
        private int _yaw_Poles;
        private int _booster_Power_Roll;
        private int _booster_Power_Pitch;
        private int _booster_Power_Yaw;
        private int _EXT_FC_Gain_Roll;
        private int _EXT_FC_Gain_Pitch;
        private bool _skip_Gyro_Calibrate;
        private int _AXIS_Top;
        private int _AXIS_Right;
        private int _Frame_IMU_Position;
        private int _CUR_IMU_Type;
        private int _RC_Virt_Mode;
        private int _RC_MAP_Roll;
        private int _RC_MAP_Pitch;
        private int _RC_MAP_Yaw;
        private int _RC_MAP_CMD;
        private int _RC_MAP_FC_Roll;
        private int _RC_MAP_FC_Pitch;
        private int _RC_CMD_Low;
        private int _RC_CMD_Mid;
        private int _RC_CMD_High;
        private int _RC_MIX_FC_Roll;
        private int _RC_MIX_FC_Pitch;
        private int _roll_RC_Min_Angle;
        private int _roll_RC_Max_Angle;
        private int _roll_RC_Mode;
        private int _roll_RC_Speed;
        private int _roll_RC_LPF;
        private int _pitch_RC_Min_Angle;
        private int _pitch_RC_Max_Angle;
        private int _pitch_RC_Mode;
        private int _pitch_RC_Speed;
        private int _pitch_RC_LPF;
        private int _yaw_RC_Min_Angle;
        private int _yaw_RC_Max_Angle;
        private int _yaw_RC_Mode;
        private int _yaw_RC_Speed;
        private int _yaw_RC_LPF;
        private int _roll_RC_Follow;
        private int _pitch_RC_Follow;
        private int _yaw_RC_Follow;
        private int _gyro_Trust;
        private bool _use_Model;
        private int _pwm_Freq;
        private int _serial_Speed;
        private int _output_Roll;
        private int _output_Pitch;
        private int _output_Yaw;
        private int _RC_Trim_Roll;
        private int _RC_Trim_Pitch;
        private int _RC_Trim_Yaw;
        private int _RC_Deadband;
        private int _RC_Expo_Rate;
        private int _Gyro_LPF;
        private bool _Gyro_Sens;
        private bool _I2C_Internal_Pullups;
        private int _menu_CMD_1;
        private int _menu_CMD_2;
        private int _menu_CMD_3;
        private int _menu_CMD_4;
        private int _menu_CMD_5;
        private int _menu_CMD_Long;
        private int _battery_Threshold_Alarm;
        private int _battery_Threshold_Motors;
        private int _battery_Compensate_Ref;
        private int _beeper_Modes;
        private int _follow_Mode;
        private int _follow_Deadband;
        private int _follow_Expo_Rate;
        private bool _frame_Angle_From_Motors;
        private int _follow_Roll_MIX_Start;
        private int _follow_Roll_MIX_Range;
        private int _follow_Offset_Roll;
        private int _follow_Offset_Pitch;
        private int _follow_Offset_Yaw;
        private int _follow_Speed_Roll;
        private int _follow_Speed_Pitch;
        private int _follow_Speed_Yaw;

        /// <summary>
        /// Loads an XML profile from a path and applies it to the properties. Nothing is sent to
        /// the board; calling WriteParams afterwards pushes the loaded values.
        /// </summary>
        public void ReadProfile(string filename)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities referenced by the
            // file.
            doc.XmlResolver = null;

            // Load throws on a missing file or malformed XML before any property is touched.
            // Errors found later, during parsing, can leave properties partly updated.
            doc.Load(filename);

            ReadProfile(doc);
        }
        /// <summary>
        /// Same as the file overload, but parses XML already held in a string.
        /// </summary>
        public void ReadProfileContent(string profileContent)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            doc.LoadXml(profileContent);

            ReadProfile(doc);
        }
        /// <summary>
        /// Reads elements purely by position and never checks their names, so child order must
        /// match what WriteProfile emits. Comment nodes count as children and would shift every
        /// index. A failing int.Parse throws partway through, leaving the earlier properties
        /// already set and raising their change events.
        /// </summary>
        private void ReadProfile(XmlDocument doc)
        {
            // A relative XPath evaluated from the document node matches only a root element named
            // saved-configuration. Any other root makes SelectSingleNode return null, and the next
            // member access throws.
            XmlNodeList root = doc.SelectSingleNode("saved-configuration").ChildNodes;
            // The first child of the root is taken as the board parameters. WriteProfile appends
            // board-params before profile so this holds for files it wrote.
            XmlNodeList boardparams = root[0].ChildNodes;
            // int.Parse uses the current culture and throws FormatException on text like "1.5" or
            // an empty element, and OverflowException beyond the int range.
            AXIS_Top = int.Parse(boardparams[0].InnerText);
            AXIS_Right = int.Parse(boardparams[1].InnerText);
            Frame_AXIS_Top = int.Parse(boardparams[2].InnerText);
            Frame_AXIS_Right = int.Parse(boardparams[3].InnerText);
            Gyro_LPF = int.Parse(boardparams[4].InnerText);
            // Gyro sensitivity is the one board flag stored as a number, so "1" is true and "true"
            // would read as false.
            Gyro_Sens = ConvertNumberToBoolean(boardparams[5].InnerText);
            // Exact, case-sensitive match: "true" turns the flag on, while "True", "1" or " true"
            // with a space turn it off.
            I2C_Internal_Pullups = ConvertStringToBoolean(boardparams[6].InnerText);
            Skip_Gyro_Calibrate = ConvertStringToBoolean(boardparams[7].InnerText);
            // Grouped values are nested elements, read by child index within the group. Here the
            // order is low, mid, high.
            XmlNodeList rcCmd = boardparams[8].ChildNodes;
            RC_CMD_Low = int.Parse(rcCmd[0].InnerText);
            RC_CMD_Mid = int.Parse(rcCmd[1].InnerText);
            RC_CMD_High = int.Parse(rcCmd[2].InnerText);
            XmlNodeList menuCmd = boardparams[9].ChildNodes;
            Menu_CMD_1 = int.Parse(menuCmd[0].InnerText);
            Menu_CMD_2 = int.Parse(menuCmd[1].InnerText);
            Menu_CMD_3 = int.Parse(menuCmd[2].InnerText);
            Menu_CMD_4 = int.Parse(menuCmd[3].InnerText);
            Menu_CMD_5 = int.Parse(menuCmd[4].InnerText);
            Menu_CMD_Long = int.Parse(menuCmd[5].InnerText);
            XmlNodeList outputMap = boardparams[10].ChildNodes;
            Output_Roll = int.Parse(outputMap[0].InnerText);
            Output_Pitch = int.Parse(outputMap[1].InnerText);
            Output_Yaw = int.Parse(outputMap[2].InnerText);
            XmlNodeList followOffset = boardparams[11].ChildNodes;
            Follow_Offset_Roll = int.Parse(followOffset[0].InnerText);
            Follow_Offset_Pitch = int.Parse(followOffset[1].InnerText);
            Follow_Offset_Yaw = int.Parse(followOffset[2].InnerText);
            // Indexes 12 to 15 follow the four nested groups at 8 to 11. The battery and beeper
            // values are single elements read directly by InnerText.
            Battery_Threshold_Alarm = int.Parse(boardparams[12].InnerText);
            Battery_Threshold_Motors = int.Parse(boardparams[13].InnerText);
            Battery_Compensate_Ref = int.Parse(boardparams[14].InnerText);
            Beeper_Modes = int.Parse(boardparams[15].InnerText);

            XmlNodeList profile = root[1].ChildNodes;
            XmlNodeList P = profile[0].ChildNodes;
            Roll_P = int.Parse(P[0].InnerText);
            Pitch_P = int.Parse(P[1].InnerText);
            Yaw_P = int.Parse(P[2].InnerText);
            XmlNodeList I = profile[1].ChildNodes;
            Roll_I = int.Parse(I[0].InnerText);
            Pitch_I = int.Parse(I[1].InnerText);
            Yaw_I = int.Parse(I[2].InnerText);
            XmlNodeList D = profile[2].ChildNodes;
            Roll_D = int.Parse(D[0].InnerText);
            Pitch_D = int.Parse(D[1].InnerText);
            Yaw_D = int.Parse(D[2].InnerText);
            // A single-value element sits between the D group (index 2) and the power group (index
            // 4), so inserting an element before it would misassign every later value.
            Acc_Limiter = int.Parse(profile[3].InnerText);
            XmlNodeList power = profile[4].ChildNodes;
            Roll_Power = int.Parse(power[0].InnerText);
            Pitch_Power = int.Parse(power[1].InnerText);
            Yaw_Power = int.Parse(power[2].InnerText);
            XmlNodeList boosterpower = profile[5].ChildNodes;
            Booster_Power_Roll = int.Parse(boosterpower[0].InnerText);
            Booster_Power_Pitch = int.Parse(boosterpower[1].InnerText);
            Booster_Power_Yaw = int.Parse(boosterpower[2].InnerText);
            XmlNodeList invert = profile[6].ChildNodes;
            // The invert flags are text "true"/"false"; anything else, including "1", loads as
            // false.
            Roll_Invert = ConvertStringToBoolean(invert[0].InnerText);
            Pitch_Invert = ConvertStringToBoolean(invert[1].InnerText);
            Yaw_Invert = ConvertStringToBoolean(invert[2].InnerText);
            XmlNodeList poles = profile[7].ChildNodes;
            Roll_Poles = int.Parse(poles[0].InnerText);
            Pitch_Poles = int.Parse(poles[1].InnerText);
            Yaw_Poles = int.Parse(poles[2].InnerText);
            XmlNodeList extFCGain = profile[8].ChildNodes;
            EXT_FC_Gain_Roll = int.Parse(extFCGain[0].InnerText);
            EXT_FC_Gain_Pitch = int.Parse(extFCGain[1].InnerText);
            XmlNodeList rcMinAngle = profile[9].ChildNodes;
            Roll_RC_Min_Angle = int.Parse(rcMinAngle[0].InnerText);
            Pitch_RC_Min_Angle = int.Parse(rcMinAngle[1].InnerText);
            Yaw_RC_Min_Angle = int.Parse(rcMinAngle[2].InnerText);
            XmlNodeList rcMaxAngle = profile[10].ChildNodes;
            Roll_RC_Max_Angle = int.Parse(rcMaxAngle[0].InnerText);
            Pitch_RC_Max_Angle = int.Parse(rcMaxAngle[1].InnerText);
            Yaw_RC_Max_Angle = int.Parse(rcMaxAngle[2].InnerText);
            XmlNodeList rcMode = profile[11].ChildNodes;
            Roll_RC_Mode = int.Parse(rcMode[0].InnerText);
            Pitch_RC_Mode = int.Parse(rcMode[1].InnerText);
            Yaw_RC_Mode = int.Parse(rcMode[2].InnerText);
            XmlNodeList rcLPF = profile[12].ChildNodes;
            Roll_RC_LPF = int.Parse(rcLPF[0].InnerText);
            Pitch_RC_LPF = int.Parse(rcLPF[1].InnerText);
            Yaw_RC_LPF = int.Parse(rcLPF[2].InnerText);
            XmlNodeList rcSpeed = profile[13].ChildNodes;
            Roll_RC_Speed = int.Parse(rcSpeed[0].InnerText);
            Pitch_RC_Speed = int.Parse(rcSpeed[1].InnerText);
            Yaw_RC_Speed = int.Parse(rcSpeed[2].InnerText);
            XmlNodeList rcFollow = profile[14].ChildNodes;
            Roll_RC_Follow = int.Parse(rcFollow[0].InnerText);
            Pitch_RC_Follow = int.Parse(rcFollow[1].InnerText);
            Yaw_RC_Follow = int.Parse(rcFollow[2].InnerText);

            // From index 15 the profile mixes single values and groups, so each index has to match
            // WriteProfile's append order exactly.
            Gyro_Trust = int.Parse(profile[15].InnerText);
            Use_Model = ConvertStringToBoolean(profile[16].InnerText);
            PWM_Freq = int.Parse(profile[17].InnerText);
            Serial_Speed = int.Parse(profile[18].InnerText);
            XmlNodeList rcTrim = profile[19].ChildNodes;
            RC_Trim_Roll = int.Parse(rcTrim[0].InnerText);
            RC_Trim_Pitch = int.Parse(rcTrim[1].InnerText);
            RC_Trim_Yaw = int.Parse(rcTrim[2].InnerText);
            RC_Deadband = int.Parse(profile[20].InnerText);
            RC_Expo_Rate = int.Parse(profile[21].InnerText);
            RC_Virt_Mode = int.Parse(profile[22].InnerText);
            // Six children, in the same roll, pitch, yaw, command, FC roll, FC pitch order that
            // WriteProfile writes.
            XmlNodeList rcMap = profile[23].ChildNodes;
            RC_MAP_Roll = int.Parse(rcMap[0].InnerText);
            RC_MAP_Pitch = int.Parse(rcMap[1].InnerText);
            RC_MAP_Yaw = int.Parse(rcMap[2].InnerText);
            RC_MAP_CMD = int.Parse(rcMap[3].InnerText);
            RC_MAP_FC_Roll = int.Parse(rcMap[4].InnerText);
            RC_MAP_FC_Pitch = int.Parse(rcMap[5].InnerText);
            XmlNodeList rcMix = profile[24].ChildNodes;
            RC_MIX_FC_Roll = int.Parse(rcMix[0].InnerText);
            RC_MIX_FC_Pitch = int.Parse(rcMix[1].InnerText);
            Follow_Mode = int.Parse(profile[25].InnerText);
            Follow_Deadband = int.Parse(profile[26].InnerText);
            Follow_Expo_Rate = int.Parse(profile[27].InnerText);
            Follow_Roll_MIX_Start = int.Parse(profile[28].InnerText);
            Follow_Roll_MIX_Range = int.Parse(profile[29].InnerText);
            XmlNodeList followSpeed = profile[30].ChildNodes;
            Follow_Speed_Roll = int.Parse(followSpeed[0].InnerText);
            Follow_Speed_Pitch = int.Parse(followSpeed[1].InnerText);
            Follow_Speed_Yaw = int.Parse(followSpeed[2].InnerText);
            // The final element is index 31, so a complete profile group has 32 children. Extra
            // trailing children are ignored.
            Frame_Angle_From_Motors = ConvertStringToBoolean(profile[31].InnerText);
        }

        /// <summary>
        /// Writes the current properties in the exact child order ReadProfile expects, so a saved
        /// file loads back into the same values. Profole_ID, CUR_Profile_ID, Frame_IMU_Position and
        /// CUR_IMU_Type are not written.
        /// </summary>
        public void WriteProfile(string filename)
        {
            XmlDocument doc = new XmlDocument();
            // The root name must stay saved-configuration, because ReadProfile locates the root by
            // this name.
            XmlElement root = doc.CreateElement("saved-configuration");
            doc.AppendChild(root);

            XmlElement boardparams = doc.CreateElement("board-params");
            XmlElement axisTop= doc.CreateElement("axisTop");
            axisTop.InnerText = AXIS_Top.ToString();
            boardparams.AppendChild(axisTop);
            XmlElement axisRight = doc.CreateElement("axisRight");
            axisRight.InnerText = AXIS_Right.ToString();
            boardparams.AppendChild(axisRight);
            XmlElement frameAxisTop = doc.CreateElement("frameAxisTop");
            frameAxisTop.InnerText = Frame_AXIS_Top.ToString();
            boardparams.AppendChild(frameAxisTop);
            XmlElement frameAxisRight = doc.CreateElement("frameAxisRight");
            frameAxisRight.InnerText = Frame_AXIS_Right.ToString();
            boardparams.AppendChild(frameAxisRight);
            XmlElement gyroLPF = doc.CreateElement("gyroLPF");
            gyroLPF.InnerText = Gyro_LPF.ToString();
            boardparams.AppendChild(gyroLPF);
            XmlElement gyroSens = doc.CreateElement("gyroSens");
            // Written as "1"/"0" to match ConvertNumberToBoolean on load; the other board flags
            // use "true"/"false".
            gyroSens.InnerText = ConvertBooleanToNumber(Gyro_Sens);
            boardparams.AppendChild(gyroSens);
            // The double-underscore element names are only labels; ReadProfile ignores names and
            // relies on order.
            XmlElement i2c_pullups = doc.CreateElement("i2c__pullups");
            i2c_pullups.InnerText = ConvertBooleanToString(I2C_Internal_Pullups);
            boardparams.AppendChild(i2c_pullups);
            XmlElement skip_gyro_cal = doc.CreateElement("skip__gyro__cal");
            skip_gyro_cal.InnerText = ConvertBooleanToString(Skip_Gyro_Calibrate);
            boardparams.AppendChild(skip_gyro_cal);
            XmlElement rcCmd = doc.CreateElement("rcCmd");
            // Each grouped value is written as a child element named "int", in the order the
            // reader indexes them.
            XmlElement rcCmdLow = doc.CreateElement("int");
            rcCmdLow.InnerText = RC_CMD_Low.ToString();
            rcCmd.AppendChild(rcCmdLow);
            XmlElement rcCmdMid = doc.CreateElement("int");
            rcCmdMid.InnerText = RC_CMD_Mid.ToString();
            rcCmd.AppendChild(rcCmdMid);
            XmlElement rcCmdHigh = doc.CreateElement("int");
            rcCmdHigh.InnerText = RC_CMD_High.ToString();
            rcCmd.AppendChild(rcCmdHigh);
            boardparams.AppendChild(rcCmd);
            XmlElement menuCmd = doc.CreateElement("menuCmd");
            XmlElement menuCmd1 = doc.CreateElement("int");
            menuCmd1.InnerText = Menu_CMD_1.ToString();
            menuCmd.AppendChild(menuCmd1);
            XmlElement menuCmd2 = doc.CreateElement("int");
            menuCmd2.InnerText = Menu_CMD_2.ToString();
            menuCmd.AppendChild(menuCmd2);
            XmlElement menuCmd3 = doc.CreateElement("int");
            menuCmd3.InnerText = Menu_CMD_3.ToString();
            menuCmd.AppendChild(menuCmd3);
            XmlElement menuCmd4 = doc.CreateElement("int");
            menuCmd4.InnerText = Menu_CMD_4.ToString();
            menuCmd.AppendChild(menuCmd4);
            XmlElement menuCmd5 = doc.CreateElement("int");
            menuCmd5.InnerText = Menu_CMD_5.ToString();
            menuCmd.AppendChild(menuCmd5);
            XmlElement menuCmdLong = doc.CreateElement("int");
            menuCmdLong.InnerText = Menu_CMD_Long.ToString();
            menuCmd.AppendChild(menuCmdLong);
            boardparams.AppendChild(menuCmd);
            XmlElement outputMap = doc.CreateElement("outputMap");
            XmlElement outputRoll = doc.CreateElement("int");
            outputRoll.InnerText = Output_Roll.ToString();
            outputMap.AppendChild(outputRoll);
            XmlElement outputPitch = doc.CreateElement("int");
            outputPitch.InnerText = Output_Pitch.ToString();
            outputMap.AppendChild(outputPitch);
            XmlElement outputYaw = doc.CreateElement("int");
            outputYaw.InnerText = Output_Yaw.ToString();
            outputMap.AppendChild(outputYaw);
            boardparams.AppendChild(outputMap);
            XmlElement followOffset = doc.CreateElement("followOffset");
            XmlElement followOffsetRoll = doc.CreateElement("int");
            followOffsetRoll.InnerText = Follow_Offset_Roll.ToString();
            followOffset.AppendChild(followOffsetRoll);
            XmlElement followOffsetPitch = doc.CreateElement("int");
            followOffsetPitch.InnerText = Follow_Offset_Pitch.ToString();
            followOffset.AppendChild(followOffsetPitch);
            XmlElement followOffsetYaw = doc.CreateElement("int");
            followOffsetYaw.InnerText = Follow_Offset_Yaw.ToString();
            followOffset.AppendChild(followOffsetYaw);
            boardparams.AppendChild(followOffset);
            XmlElement batThresAlarm = doc.CreateElement("bat__threshold__alarm");
            batThresAlarm.InnerText = Battery_Threshold_Alarm.ToString();
            boardparams.AppendChild(batThresAlarm);
            XmlElement batThresMotors = doc.CreateElement("bat__threshold__motors");
            batThresMotors.InnerText = Battery_Threshold_Motors.ToString();
            boardparams.AppendChild(batThresMotors);
            XmlElement batCompRef= doc.CreateElement("bat__comp__ref");
            batCompRef.InnerText = Battery_Compensate_Ref.ToString();
            boardparams.AppendChild(batCompRef);
            XmlElement beeperModes = doc.CreateElement("beeper__modes");
            beeperModes.InnerText = Beeper_Modes.ToString();
            boardparams.AppendChild(beeperModes);

            // Per-profile settings. Their order here defines indexes 0 to 31 in ReadProfile.
            XmlElement profile = doc.CreateElement("profile");
            XmlElement P= doc.CreateElement("P");
            XmlElement RollP = doc.CreateElement("int");
            RollP.InnerText = Roll_P.ToString();
            P.AppendChild(RollP);
            XmlElement PitchP = doc.CreateElement("int");
            PitchP.InnerText = Pitch_P.ToString();
            P.AppendChild(PitchP);
            XmlElement YawP = doc.CreateElement("int");
            YawP.InnerText = Yaw_P.ToString();
            P.AppendChild(YawP);
            profile.AppendChild(P);
            XmlElement I = doc.CreateElement("I");
            XmlElement RollI = doc.CreateElement("int");
            RollI.InnerText = Roll_I.ToString();
            I.AppendChild(RollI);
            XmlElement PitchI = doc.CreateElement("int");
            PitchI.InnerText = Pitch_I.ToString();
            I.AppendChild(PitchI);
            XmlElement YawI = doc.CreateElement("int");
            YawI.InnerText = Yaw_I.ToString();
            I.AppendChild(YawI);
            profile.AppendChild(I);
            XmlElement D = doc.CreateElement("D");
            XmlElement RollD = doc.CreateElement("int");
            RollD.InnerText = Roll_D.ToString();
            D.AppendChild(RollD);
            XmlElement PitchD = doc.CreateElement("int");
            PitchD.InnerText = Pitch_D.ToString();
            D.AppendChild(PitchD);
            XmlElement YawD = doc.CreateElement("int");
            YawD.InnerText = Yaw_D.ToString();
            D.AppendChild(YawD);
            profile.AppendChild(D);
            // The element is named angleAccLimit but holds Acc_Limiter, and it must stay at
            // profile index 3.
            XmlElement accLimiter = doc.CreateElement("angleAccLimit");
            accLimiter.InnerText = Acc_Limiter.ToString();
            profile.AppendChild(accLimiter);
            XmlElement powerList = doc.CreateElement("power");
            XmlElement rollPower = doc.CreateElement("int");
            rollPower.InnerText = Roll_Power.ToString();
            powerList.AppendChild(rollPower);
            XmlElement pitchPower = doc.CreateElement("int");
            pitchPower.InnerText = Pitch_Power.ToString();
            powerList.AppendChild(pitchPower);
            XmlElement yawPower = doc.CreateElement("int");
            yawPower.InnerText = Yaw_Power.ToString();
            powerList.AppendChild(yawPower);
            profile.AppendChild(powerList);
            XmlElement boosterPowerList = doc.CreateElement("boosterPower");
            XmlElement rollBoosterPower = doc.CreateElement("int");
            rollBoosterPower.InnerText = Booster_Power_Roll.ToString();
            boosterPowerList.AppendChild(rollBoosterPower);
            XmlElement pitchBoosterPower = doc.CreateElement("int");
            pitchBoosterPower.InnerText = Booster_Power_Pitch.ToString();
            boosterPowerList.AppendChild(pitchBoosterPower);
            XmlElement yawBoosterPower = doc.CreateElement("int");
            yawBoosterPower.InnerText = Booster_Power_Yaw.ToString();
            boosterPowerList.AppendChild(yawBoosterPower);
            profile.AppendChild(boosterPowerList);
            XmlElement invertList = doc.CreateElement("invert");
            XmlElement rollInvert = doc.CreateElement("boolean");
            // The invert flags are written inline with the same "true"/"false" text that
            // ConvertBooleanToString produces, so ConvertStringToBoolean reads them back.
            if (Roll_Invert)
                rollInvert.InnerText = "true";
            else
                rollInvert.InnerText = "false";
            invertList.AppendChild(rollInvert);
            XmlElement pitchInvert = doc.CreateElement("boolean");
            if (Pitch_Invert)
                pitchInvert.InnerText = "true";
            else
                pitchInvert.InnerText = "false";
            invertList.AppendChild(pitchInvert);
            XmlElement yawInvert = doc.CreateElement("boolean");
            if (Yaw_Invert)
                yawInvert.InnerText = "true";
            else
                yawInvert.InnerText = "false";
            invertList.AppendChild(yawInvert);
            profile.AppendChild(invertList);
            XmlElement polesList = doc.CreateElement("poles");
            XmlElement rollPoles = doc.CreateElement("int");
            rollPoles.InnerText = Roll_Poles.ToString();
            polesList.AppendChild(rollPoles);
            XmlElement pitchPoles = doc.CreateElement("int");
            pitchPoles.InnerText = Pitch_Poles.ToString();
            polesList.AppendChild(pitchPoles);
            XmlElement yawPoles = doc.CreateElement("int");
            yawPoles.InnerText = Yaw_Poles.ToString();
            polesList.AppendChild(yawPoles);
            profile.AppendChild(polesList);
            XmlElement extFCGain = doc.CreateElement("extFCGain");
            XmlElement rollExtFCGain = doc.CreateElement("int");
            rollExtFCGain.InnerText = EXT_FC_Gain_Roll.ToString();
            extFCGain.AppendChild(rollExtFCGain);
            XmlElement pitchExtFCGain = doc.CreateElement("int");
            pitchExtFCGain.InnerText = EXT_FC_Gain_Pitch.ToString();
            extFCGain.AppendChild(pitchExtFCGain);
            profile.AppendChild(extFCGain);

            XmlElement rcMinAngle = doc.CreateElement("rcMinAngle");
            XmlElement rcMinAngleRoll = doc.CreateElement("int");
            rcMinAngleRoll.InnerText = Roll_RC_Min_Angle.ToString();
            rcMinAngle.AppendChild(rcMinAngleRoll);
            XmlElement rcMinAnglePitch = doc.CreateElement("int");
            rcMinAnglePitch.InnerText = Pitch_RC_Min_Angle.ToString();
            rcMinAngle.AppendChild(rcMinAnglePitch);
            XmlElement rcMinAngleYaw = doc.CreateElement("int");
            rcMinAngleYaw.InnerText = Yaw_RC_Min_Angle.ToString();
            rcMinAngle.AppendChild(rcMinAngleYaw);
            profile.AppendChild(rcMinAngle);
            XmlElement rcMaxAngle = doc.CreateElement("rcMaxAngle");
            XmlElement rcMaxAngleRoll = doc.CreateElement("int");
            rcMaxAngleRoll.InnerText = Roll_RC_Max_Angle.ToString();
            rcMaxAngle.AppendChild(rcMaxAngleRoll);
            XmlElement rcMaxAnglePitch = doc.CreateElement("int");
            rcMaxAnglePitch.InnerText = Pitch_RC_Max_Angle.ToString();
            rcMaxAngle.AppendChild(rcMaxAnglePitch);
            XmlElement rcMaxAngleYaw = doc.CreateElement("int");
            rcMaxAngleYaw.InnerText = Yaw_RC_Max_Angle.ToString();
            rcMaxAngle.AppendChild(rcMaxAngleYaw);
            profile.AppendChild(rcMaxAngle);
            XmlElement rcMode = doc.CreateElement("rcMode");
            XmlElement rcModeRoll = doc.CreateElement("int");
            rcModeRoll.InnerText = Roll_RC_Mode.ToString();
            rcMode.AppendChild(rcModeRoll);
            XmlElement rcModePitch = doc.CreateElement("int");
            rcModePitch.InnerText = Pitch_RC_Mode.ToString();
            rcMode.AppendChild(rcModePitch);
            XmlElement rcModeYaw = doc.CreateElement("int");
            rcModeYaw.InnerText = Yaw_RC_Mode.ToString();
            rcMode.AppendChild(rcModeYaw);
            profile.AppendChild(rcMode);
            XmlElement rcLPF = doc.CreateElement("rcLPF");
            XmlElement rcLPFRoll = doc.CreateElement("int");
            rcLPFRoll.InnerText = Roll_RC_LPF.ToString();
            rcLPF.AppendChild(rcLPFRoll);
            XmlElement rcLPFPitch = doc.CreateElement("int");
            rcLPFPitch.InnerText = Pitch_RC_LPF.ToString();
            rcLPF.AppendChild(rcLPFPitch);
            XmlElement rcLPFYaw = doc.CreateElement("int");
            rcLPFYaw.InnerText = Yaw_RC_LPF.ToString();
            rcLPF.AppendChild(rcLPFYaw);
            profile.AppendChild(rcLPF);
            XmlElement rcSpeed = doc.CreateElement("rcSpeed");
            XmlElement rcSpeedRoll = doc.CreateElement("int");
            rcSpeedRoll.InnerText = Roll_RC_Speed.ToString();
            rcSpeed.AppendChild(rcSpeedRoll);
            XmlElement rcSpeedPitch = doc.CreateElement("int");
            rcSpeedPitch.InnerText = Pitch_RC_Speed.ToString();
            rcSpeed.AppendChild(rcSpeedPitch);
            XmlElement rcSpeedYaw = doc.CreateElement("int");
            rcSpeedYaw.InnerText = Yaw_RC_Speed.ToString();
            rcSpeed.AppendChild(rcSpeedYaw);
            profile.AppendChild(rcSpeed);
            XmlElement rcFollow = doc.CreateElement("rcFollow");
            XmlElement rcFollowRoll = doc.CreateElement("int");
            rcFollowRoll.InnerText = Roll_RC_Follow.ToString();
            rcFollow.AppendChild(rcFollowRoll);
            XmlElement rcFollowPitch = doc.CreateElement("int");
            rcFollowPitch.InnerText = Pitch_RC_Follow.ToString();
            rcFollow.AppendChild(rcFollowPitch);
            XmlElement rcFollowYaw = doc.CreateElement("int");
            rcFollowYaw.InnerText = Yaw_RC_Follow.ToString();
            rcFollow.AppendChild(rcFollowYaw);
            profile.AppendChild(rcFollow);


            // Single values from here to serialSpeed occupy profile indexes 15 to 18.
            XmlElement gyroTrust = doc.CreateElement("gyroTrust");
            gyroTrust.InnerText = Gyro_Trust.ToString();
            profile.AppendChild(gyroTrust);
            XmlElement useModel = doc.CreateElement("useModel");
            useModel.InnerText = ConvertBooleanToString(Use_Model);
            profile.AppendChild(useModel);
            XmlElement pwmFreq = doc.CreateElement("pwmFreq");
            pwmFreq.InnerText = PWM_Freq.ToString();
            profile.AppendChild(pwmFreq);
            XmlElement serialSpeed = doc.CreateElement("serialSpeed");
            serialSpeed.InnerText = Serial_Speed.ToString();
            profile.AppendChild(serialSpeed);

            XmlElement rcTrim = doc.CreateElement("rcTrim");
            XmlElement rcTrimRoll = doc.CreateElement("int");
            rcTrimRoll.InnerText = RC_Trim_Roll.ToString();
            rcTrim.AppendChild(rcTrimRoll);
            XmlElement rcTrimPitch = doc.CreateElement("int");
            rcTrimPitch.InnerText = RC_Trim_Pitch.ToString();
            rcTrim.AppendChild(rcTrimPitch);
            XmlElement rcTrimYaw = doc.CreateElement("int");
            rcTrimYaw.InnerText = RC_Trim_Yaw.ToString();
            rcTrim.AppendChild(rcTrimYaw);
            profile.AppendChild(rcTrim);

            XmlElement rcDeadband = doc.CreateElement("rcDeadband");
            rcDeadband.InnerText = RC_Deadband.ToString();
            profile.AppendChild(rcDeadband);
            XmlElement rcExpoRate = doc.CreateElement("rcExpoRate");
            rcExpoRate.InnerText = RC_Expo_Rate.ToString();
            profile.AppendChild(rcExpoRate);
            XmlElement rcVirtMode = doc.CreateElement("rcVirtMode");
            rcVirtMode.InnerText = RC_Virt_Mode.ToString();
            profile.AppendChild(rcVirtMode);

            XmlElement rcMap = doc.CreateElement("rcMap");
            XmlElement rcMapRoll = doc.CreateElement("int");
            rcMapRoll.InnerText = RC_MAP_Roll.ToString();
            rcMap.AppendChild(rcMapRoll);
            XmlElement rcMapPitch = doc.CreateElement("int");
            rcMapPitch.InnerText = RC_MAP_Pitch.ToString();
            rcMap.AppendChild(rcMapPitch);
            XmlElement rcMapYaw = doc.CreateElement("int");
            rcMapYaw.InnerText = RC_MAP_Yaw.ToString();
            rcMap.AppendChild(rcMapYaw);
            XmlElement rcMapCMD = doc.CreateElement("int");
            rcMapCMD.InnerText = RC_MAP_CMD.ToString();
            rcMap.AppendChild(rcMapCMD);
            XmlElement rcMapFCRoll = doc.CreateElement("int");
            rcMapFCRoll.InnerText = RC_MAP_FC_Roll.ToString();
            rcMap.AppendChild(rcMapFCRoll);
            XmlElement rcMapFCPitch = doc.CreateElement("int");
            rcMapFCPitch.InnerText = RC_MAP_FC_Pitch.ToString();
            rcMap.AppendChild(rcMapFCPitch);
            profile.AppendChild(rcMap);
            XmlElement rcMix = doc.CreateElement("rcMix");
            XmlElement rcMixFCRoll = doc.CreateElement("int");
            rcMixFCRoll.InnerText = RC_MIX_FC_Roll.ToString();
            rcMix.AppendChild(rcMixFCRoll);
            XmlElement rcMixFCPitch = doc.CreateElement("int");
            rcMixFCPitch.InnerText = RC_MIX_FC_Pitch.ToString();
            rcMix.AppendChild(rcMixFCPitch);
            profile.AppendChild(rcMix);

            XmlElement followMode = doc.CreateElement("followMode");
            followMode.InnerText = Follow_Mode.ToString();
            profile.AppendChild(followMode);
            XmlElement followDeadband = doc.CreateElement("followDeadband");
            followDeadband.InnerText = Follow_Deadband.ToString();
            profile.AppendChild(followDeadband);
            XmlElement followExpoRate = doc.CreateElement("followExpoRate");
            followExpoRate.InnerText = Follow_Expo_Rate.ToString();
            profile.AppendChild(followExpoRate);
            XmlElement followRollMixStart = doc.CreateElement("follow__roll__mix__start");
            followRollMixStart.InnerText = Follow_Roll_MIX_Start.ToString();
            profile.AppendChild(followRollMixStart);
            XmlElement followRollMixRange= doc.CreateElement("follow__roll__mix__range");
            followRollMixRange.InnerText = Follow_Roll_MIX_Range.ToString();
            profile.AppendChild(followRollMixRange);
            XmlElement followSpeed = doc.CreateElement("followSpeed");
            XmlElement followSpeedRoll = doc.CreateElement("int");
            followSpeedRoll.InnerText = Follow_Speed_Roll.ToString();
            followSpeed.AppendChild(followSpeedRoll);
            XmlElement followSpeedPitch = doc.CreateElement("int");
            followSpeedPitch.InnerText = Follow_Speed_Pitch.ToString();
            followSpeed.AppendChild(followSpeedPitch);
            XmlElement followSpeedYaw = doc.CreateElement("int");
            followSpeedYaw.InnerText = Follow_Speed_Yaw.ToString();
            followSpeed.AppendChild(followSpeedYaw);
            profile.AppendChild(followSpeed);
            XmlElement frameAngleFromMotors = doc.CreateElement("frameAngleFromMotors");
            frameAngleFromMotors.InnerText = ConvertBooleanToString(Frame_Angle_From_Motors);
            profile.AppendChild(frameAngleFromMotors);

            // The groups are attached only after being filled. The append order makes board-params
            // root child 0 and profile root child 1.
            root.AppendChild(boardparams);
            root.AppendChild(profile);

            // Saving replaces any existing file at the path. Exceptions from file access propagate
            // to the caller.
            doc.Save(filename);
        }

        #endregion

        #region Realtime Data
        /// <summary>
        /// Parses a realtime-data reply. It updates the actual and target angles and the current
        /// profile number, but not the target speeds.
        /// </summary>
        private void AnalyzeRealtimeDataPacket(byte[] packet)
        {
            BGCProtocol.SBGC_cmd_realtime_data data = BGCProtocol.BytesToStruct<BGCProtocol.SBGC_cmd_realtime_data>(packet, 4, packet.Length - 5);
            // The same ANGLE_TO_DEGREE conversion as the get-angles parser, narrowed to float for
            // the properties.
            ActualAngle_Roll = (float)BGCProtocol.ANGLE_TO_DEGREE(data.ANGLE_ROLL);
            ActualAngle_Pitch = (float)BGCProtocol.ANGLE_TO_DEGREE(data.ANGLE_PITCH);
            ActualAngle_Yaw = (float)BGCProtocol.ANGLE_TO_DEGREE(data.ANGLE_YAW);
            TargetAngle_Roll = (float)BGCProtocol.ANGLE_TO_DEGREE(data.RC_ANGLE_ROLL);
            TargetAngle_Pitch = (float)BGCProtocol.ANGLE_TO_DEGREE(data.RC_ANGLE_PITCH);
            TargetAngle_Yaw = (float)BGCProtocol.ANGLE_TO_DEGREE(data.RC_ANGLE_YAW);
            // This is the second writer of CUR_Profile_ID, after the parameters parser.
            CUR_Profile_ID = data.CUR_PROFILE;
        }
        #endregion

        #region Get Angles
        /// <summary>
        /// Float properties compare exactly, so any change in the converted angle raises
        /// PropertyChanged. A NaN value never equals itself and would notify on every assignment.
        /// </summary>
        public float ActualAngle_Roll
        {
            get { return _actualAngle_Roll; }
            set
            {
                if (_actualAngle_Roll != value)
                {
                    _actualAngle_Roll = value;
                    OnPropertyChanged("ActualAngle_Roll");
                }
            }
        }
        public float ActualAngle_Pitch
        {
            get { return _actualAngle_Pitch; }
            set
            {
                if (_actualAngle_Pitch != value)
                {
                    _actualAngle_Pitch = value;
                    OnPropertyChanged("ActualAngle_Pitch");
                }
            }
        }
        public float ActualAngle_Yaw
        {
            get { return _actualAngle_Yaw; }
            set
            {
                if (_actualAngle_Yaw != value)
                {
                    _actualAngle_Yaw = value;
                    OnPropertyChanged("ActualAngle_Yaw");
                }
            }
        }
        public float TargetAngle_Roll
        {
            get { return _targetAngle_Roll; }
            set
            {
                if (_targetAngle_Roll != value)
                {
                    _targetAngle_Roll = value;
                    OnPropertyChanged("TargetAngle_Roll");
                }
            }
        }
        public float TargetAngle_Pitch
        {
            get { return _targetAngle_Pitch; }
            set
            {
                if (_targetAngle_Pitch != value)
                {
                    _targetAngle_Pitch = value;
                    OnPropertyChanged("TargetAngle_Pitch");
                }
            }
        }
        public float TargetAngle_Yaw
        {
            get { return _targetAngle_Yaw; }
            set
            {
                if (_targetAngle_Yaw != value)
                {
                    _targetAngle_Yaw = value;
                    OnPropertyChanged("TargetAngle_Yaw");
                }
            }
        }
        /// <summary>
        /// The three target speeds are set only by AnalyzeGetAnglesPacket; they keep their last
        /// value while only realtime-data replies arrive.
        /// </summary>
        public float TargetSpeed_Roll
        {
            get { return _targetSpeed_Roll; }
            set
            {
                if (_targetSpeed_Roll != value)
                {
                    _targetSpeed_Roll = value;
                    OnPropertyChanged("TargetSpeed_Roll");
                }
            }
        }
        public float TargetSpeed_Pitch
        {
            get { return _targetSpeed_Pitch; }
            set
            {
                if (_targetSpeed_Pitch != value)
                {
                    _targetSpeed_Pitch = value;
                    OnPropertyChanged("TargetSpeed_Pitch");
                }
            }
        }
        public float TargetSpeed_Yaw
        {
            get { return _targetSpeed_Yaw; }
            set
            {
                if (_targetSpeed_Yaw != value)
                {
                    _targetSpeed_Yaw = value;
                    OnPropertyChanged("TargetSpeed_Yaw");
                }
            }
        }

        /// <summary>
        /// ANGLE_TO_DEGREE scales the raw angles by 360/16384, so a raw angle of 4096 becomes 90.0
        /// and -2048 becomes -45.0. The speed multiplier turns a raw speed of 1000 into about
        /// 122.07.
        /// </summary>
        private void AnalyzeGetAnglesPacket(byte[] packet)
        {
            // The get-angles payload is sliced the same way as the other parsers: skip the 4
            // header bytes and drop the checksum byte.
            BGCProtocol.SBGC_cmd_get_angles getAngles = BGCProtocol.BytesToStruct<BGCProtocol.SBGC_cmd_get_angles>(packet, 4, packet.Length - 5);
            ActualAngle_Roll = (float)BGCProtocol.ANGLE_TO_DEGREE(getAngles.ROLL_ANGLE);
            ActualAngle_Pitch = (float)BGCProtocol.ANGLE_TO_DEGREE(getAngles.PITCH_ANGLE);
            ActualAngle_Yaw = (float)BGCProtocol.ANGLE_TO_DEGREE(getAngles.YAW_ANGLE);
            TargetAngle_Roll = (float)BGCProtocol.ANGLE_TO_DEGREE(getAngles.ROLL_RC_ANGLE);
            TargetAngle_Pitch = (float)BGCProtocol.ANGLE_TO_DEGREE(getAngles.PITCH_RC_ANGLE);
            TargetAngle_Yaw = (float)BGCProtocol.ANGLE_TO_DEGREE(getAngles.YAW_RC_ANGLE);
            // The speeds are scaled by a fixed factor and narrowed to float. Only this parser
            // writes them.
            TargetSpeed_Roll = (float)(getAngles.ROLL_RC_SPEED * 0.1220740379);
            TargetSpeed_Pitch = (float)(getAngles.PITCH_RC_SPEED * 0.1220740379);
            TargetSpeed_Yaw = (float)(getAngles.YAW_RC_SPEED * 0.1220740379);
        }

        /// <summary>
        /// These fields start at 0.0 until the first angles or realtime reply is parsed.
        /// </summary>
        private float _actualAngle_Roll;
        private float _actualAngle_Pitch;
        private float _actualAngle_Yaw;
        private float _targetAngle_Roll;
        private float _targetAngle_Pitch;
        private float _targetAngle_Yaw;
        private float _targetSpeed_Roll;
        private float _targetSpeed_Pitch;
        private float _targetSpeed_Yaw;
        #endregion

        /// <summary>
        /// Returns true only for the exact string "true". Null, different casing or surrounding
        /// whitespace all give false, with no exception.
        /// </summary>
        private bool ConvertStringToBoolean(string value)
        {
            if (value != null)
            {
                if (value == "true")
                    return true;
                else
                    return false;
            }
            else
                return false;
        }
        /// <summary>
        /// The inverse of ConvertStringToBoolean, used for XML flags stored as words.
        /// </summary>
        private string ConvertBooleanToString(bool value)
        {
            if (value)
                return "true";
            else
                return "false";
        }
        /// <summary>
        /// Returns true only for the exact text "1". Null, "0", "true" or " 1" all give false.
        /// </summary>
        private bool ConvertNumberToBoolean(string value)
        {
            if (value != null)
            {
                if (value == "1")
                    return true;
                else
                    return false;
            }
            else
                return false;
        }
        /// <summary>
        /// Writes "1" or "0". It is used only for the gyro sensitivity flag, which
        /// ConvertNumberToBoolean reads back.
        /// </summary>
        private string ConvertBooleanToNumber(bool value)
        {
            if (value)
                return "1";
            else
                return "0";
        }

        #region Core

        /// <summary>
        /// Stores the context, builds an unopened connection, and creates the reading thread
        /// without starting it. Pass the UI thread's SynchronizationContext.Current, because
        /// RunOnUIThread posts events to it.
        /// </summary>
        public BGCCore(string PortName, int Baudrate, SynchronizationContext uiSyncContext)
        {
            _uiSyncContext = uiSyncContext;
            Connection = new SerialPortConnection(PortName, Baudrate);
            myCommThread = new Thread(myComm);
        }


        /// <summary>
        /// Opens the port before starting the thread. Otherwise the loop's first IsConnected check
        /// would see a closed port, raise ConnectionBroken and exit immediately.
        /// </summary>
        public async Task ConnectAsync()
        {
            // With ConfigureAwait(false), the rest of this method may run on a thread-pool thread.
            // The reading thread can be started from there.
            await Connection.OpenAsync().ConfigureAwait(false);
            CommOK = true;
            myCommThread.Start();
        }
        /// <summary>
        /// Clears CommOK before closing the port. Because the while condition is tested before
        /// IsConnected, a loop that reaches its next check after both steps exits quietly instead
        /// of reporting ConnectionBroken.
        /// </summary>
        public void Disconnect()
        {
            CommOK = false;
            Connection.Close();
        }
 
        /// <summary>
        /// Thread entry point. It calls an async void method, so this thread returns as soon as the
        /// first awaited read yields, and the loop continues on continuations.
        /// </summary>
        private void myComm()
        {
            StartCommunication();
        }
        /// <summary>
        /// The async void wrapper is the only place that sees exceptions escaping the loop. It
        /// turns them into MessageCreated, and the loop does not restart afterwards.
        /// </summary>
        private async void StartCommunication()
        {

            try
            {
                await StartReadingPacketsAsync();
            }
            catch (Exception ex)
            {
                // ToString includes the exception type, message and stack trace.
                RaiseMessageCreated(ex.ToString());
            }
        }

        /// <summary>
        /// Reads and dispatches one packet per iteration while CommOK stays true. A closed port
        /// raises ConnectionBroken and ends the loop.
        /// </summary>
        private async Task StartReadingPacketsAsync()
        {
            while (CommOK)
            {
                // This check runs before every read, so a port closed from outside is noticed
                // after the current read returns.
                if (!IsConnected)
                {
                    RaiseEventOnUIThread(ConnectionBroken);
                    break;
                }

                // A null result covers a non-start byte, a short read, a checksum mismatch or a
                // swallowed exception. The loop simply tries again on the next byte.
                byte[] packet = await ReadPacketAsync().ConfigureAwait(false);
                if (packet != null)
                {
                    // Index 1 is the command byte of the frame. Replies with commands not listed
                    // here are read and discarded.
                    switch (packet[1])
                    {
                        case BGCProtocol.CMD_BOARD_INFO:
                            AnalyzeBoardInfoPacket(packet);
                            break;
                        case BGCProtocol.CMD_READ_PARAMS:
                            AnalyzeParamsPacket(packet);
                            break;
                        case BGCProtocol.CMD_REALTIME_DATA:
                            AnalyzeRealtimeDataPacket(packet);
                            break;
                        case BGCProtocol.CMD_GET_ANGLES:
                            AnalyzeGetAnglesPacket(packet);
                            break;
                    }
                }

            }
        }
        /// <summary>
        /// A single receive buffer, reused for every frame and used only by the reading loop. The
        /// returned packet comes from SubBytes, so callers do not index this array directly.
        /// </summary>
        byte[] _readBuffer = new byte[255];

        /// <summary>
        /// Default frame-axis values, in place until ReadProfile or a caller changes them; no
        /// packet parser assigns these two.
        /// </summary>
        int _Frame_AXIS_Top = 1;
        int _Frame_AXIS_Right = -3;

        /// <summary>
        /// Reads one frame: a start byte, then command, payload length and header checksum, then
        /// the payload and a body checksum. Returns the whole frame or null. It reads the start
        /// byte alone so that a misaligned stream resynchronizes one byte per call.
        /// </summary>
        private async Task<byte[]> ReadPacketAsync()
        {
            if (!Connection.IsOpen)
                return null;
            int responseLength = 0;
            try
            {
                int bytesRead = await Connection.ReadAsync(_readBuffer, 0, 1); // first, read the start character

                if (bytesRead == 0)
                    return null;

                // A byte other than the start character returns null, and the caller's loop reads
                // the next byte. Stray bytes are skipped one at a time this way.
                if (_readBuffer[0] == BGCProtocol.SBGC_Character)
                {
                    // Fills indexes 1 to 3 with the command, the payload length and the header
                    // checksum.
                    bytesRead = await Connection.ReadAsync(_readBuffer, 1, 3);
                    if (bytesRead == 0)
                        return null;

                    // The header checksum is command plus length, modulo 256. For command 25 and
                    // length 3 it must be 28; for command 250 and length 10 it is 260 % 256 = 4.
                    if (((_readBuffer[1] + _readBuffer[2]) % 256) != _readBuffer[3]) // error in protocol
                        return null;

                    // The total frame size is 4 header bytes, then the payload, then 1 checksum
                    // byte. A length of 3 gives 8, and a length of 0 gives 5.
                    responseLength = 4 + _readBuffer[2] + 1;
                    // Reads the payload plus its checksum into the buffer starting right after the
                    // header.
                    bytesRead = await Connection.ReadAsync(_readBuffer, 4, responseLength - 4);
                    if (bytesRead == 0)
                        return null;


                    // Sums only the payload bytes (indexes 4 to responseLength - 2). For a payload
                    // of 10, 20 and 250 the sum is 280, and 280 % 256 = 24 must equal the last
                    // byte. An empty payload sums to 0.
                    uint checksum = 0;
                    for (int i = 4; i < responseLength - 1; i++)
                        checksum = checksum + _readBuffer[i];

                    if (checksum % 256 == _readBuffer[responseLength - 1])
                    {
                        // The returned array keeps the header, which is why the dispatcher reads
                        // packet[1] and the parsers start at offset 4.
                        return BGCProtocol.SubBytes(_readBuffer, 0, responseLength);
                    }
                    return null;

                }
                return null;
            }
            catch
            {
                // Any exception during reading becomes a null packet. The loop then re-checks
                // CommOK and IsConnected before trying again.
                return null;
            }
        }

        /// <summary>
        /// Builds a frame in the same layout ReadPacketAsync parses and writes it if the port is
        /// open. When the port is closed nothing is sent, and write exceptions are caught, so the
        /// returned task completes normally either way.
        /// </summary>
        public async Task SendCommand(byte cmdid, byte[] data = null)
        {
            if (data != null)
            {
                // Byte addition wraps modulo 256, which yields the body checksum directly. A
                // payload of 10, 20 and 250 gives 24.
                byte bodySum = 0;
                for (int i = 0; i < data.Length; i++)
                    bodySum += data[i];
                byte[] buffer = new byte[4 + data.Length + 1];
                buffer[0] = BGCProtocol.SBGC_Character;
                buffer[1] = cmdid;
                // The length travels in one byte, so a payload must be at most 255 bytes to be
                // described correctly.
                buffer[2] = (byte)data.Length;
                // The header checksum is the command plus the length, wrapped to a byte: command
                // 250 with 10 data bytes gives 4. This matches the check in ReadPacketAsync.
                buffer[3] = (byte)(cmdid + data.Length);
                for (int i = 0; i < data.Length; i++)
                    buffer[4 + i] = data[i];
                // The body checksum goes last, right after the payload.
                buffer[4 + data.Length] = bodySum;
                if (IsConnected)
                    try
                    {
                        await Connection.WriteAsync(buffer, 0, 4 + data.Length + 1);
                    }
                    catch
                    { }
            }
            else
            {
                // A command without data is 5 bytes: the length is 0, so the header checksum
                // equals the command byte, and the empty body checksum is 0. A non-null empty
                // array produces the same bytes through the other branch.
                byte[] buffer = new byte[5] { BGCProtocol.SBGC_Character, cmdid, 0, cmdid, 0 };
                if (IsConnected)
                    try
                    {
                        await Connection.WriteAsync(buffer, 0, 5);
                    }
                    catch
                    { }
            }
        }

        /// <summary>
        /// Completes once the request is written, not when the reply arrives. The reply is parsed
        /// by AnalyzeBoardInfoPacket on the reading loop and shows up in BoardVersion and
        /// FirmWareVersion.
        /// </summary>
        public async Task GetBoardInfo()
        {
            await SendCommand(BGCProtocol.CMD_BOARD_INFO);
        }
        /// <summary>
        /// The reply is handled by AnalyzeRealtimeDataPacket, which updates the angle properties
        /// and CUR_Profile_ID.
        /// </summary>
        public async Task GetRealTimeData()
        {
            await SendCommand(BGCProtocol.CMD_REALTIME_DATA);
        }

        /// <summary>
        /// The calibration requests here carry no payload. The reading loop does not dispatch their
        /// replies, so callers get no result through this class.
        /// </summary>
        public async Task CalibrateACC()
        {
            await SendCommand(BGCProtocol.CMD_CALIB_ACC);
        }
        public async Task CalibrateGyro()
        {
            await SendCommand(BGCProtocol.CMD_CALIB_GYRO);
        }
        public async Task CalibrateOffset()
        {
            await SendCommand(BGCProtocol.CMD_CALIB_OFFSET);
        }
        /// <summary>
        /// The battery calibration struct is serialized through StructToBytes with 2 as the second
        /// argument and sent as the payload.
        /// </summary>
        public async Task CalibrateBAT(BGCProtocol.SBGC_cmd_calibrate_battery calibbat)
        {
            byte[] data = BGCProtocol.StructToBytes(calibbat, 2);
            await SendCommand(BGCProtocol.CMD_CALIB_BAT, data);
        }
        public async Task CalibrateExtGain()
        {
            await SendCommand(BGCProtocol.CMD_CALIB_EXT_GAIN);
        }
        public async Task CalibratePoles()
        {
            await SendCommand(BGCProtocol.CMD_CALIB_POLES);
        }
        /// <summary>
        /// Only the PROFILE_ID byte of the struct is sent, as a one-byte payload.
        /// </summary>
        public async Task UseDefaults(BGCProtocol.SBGC_cmd_use_defaults usedefaults)
        {
            byte[] data = new byte[1] { usedefaults.PROFILE_ID };
            await SendCommand(BGCProtocol.CMD_USE_DEFAULT, data);
        }

        /// <summary>
        /// The profile number is narrowed to a byte, so 256 would request profile 0. The reply
        /// fills the properties through AnalyzeParamsPacket.
        /// </summary>
        public async Task ReadParams(int profileIdToRead)
        {
            byte[] data = new byte[1] { (byte)profileIdToRead };
            await SendCommand(BGCProtocol.CMD_READ_PARAMS, data);
        }
        /// <summary>
        /// Packs the current properties into a parameters struct and sends it. Every value is
        /// narrowed to the struct's field type, and booleans become 1 or 0. The board receives
        /// exactly what the properties hold, including values wrapped by the casts.
        /// </summary>
        public async Task WriteParams(int profileIdToWrite)
        {
            BGCProtocol.SBGC_cmd_read_params profile = new BGCProtocol.SBGC_cmd_read_params();

            // The target profile comes from the argument, not from Profole_ID.
            profile.PROFILE_ID = (byte)profileIdToWrite;

            // In the default unchecked context, these byte casts keep only the low 8 bits: 300
            // becomes 44 and -1 becomes 255.
            profile.ROLL_P = (byte)Roll_P;
            profile.ROLL_I = (byte)Roll_I;
            profile.ROLL_D = (byte)Roll_D;
            profile.ROLL_POWER = (byte)Roll_Power;
            if (Roll_Invert)
                profile.ROLL_INVERT = 1;
            else
                profile.ROLL_INVERT = 0;
            profile.ROLL_POLES = (byte)Roll_Poles;

            profile.PITCH_P = (byte)Pitch_P;
            profile.PITCH_I = (byte)Pitch_I;
            profile.PITCH_D = (byte)Pitch_D;
            profile.PITCH_POWER = (byte)Pitch_Power;
            if (Pitch_Invert)
                profile.PITCH_INVERT = 1;
            else
                profile.PITCH_INVERT = 0;
            profile.PITCH_POLES = (byte)Pitch_Poles;

            profile.YAW_P = (byte)Yaw_P;
            profile.YAW_I = (byte)Yaw_I;
            profile.YAW_D = (byte)Yaw_D;
            profile.YAW_POWER = (byte)Yaw_Power;
            if (Yaw_Invert)
                profile.YAW_INVERT = 1;
            else
                profile.YAW_INVERT = 0;
            profile.YAW_POLES = (byte)Yaw_Poles;

            profile.ACC_LIMITER = (byte)Acc_Limiter;

            // The gains go out as signed bytes, so negative values keep their sign and -5 arrives
            // as -5.
            profile.EXT_FC_GAIN_ROLL = (sbyte)EXT_FC_Gain_Roll;
            profile.EXT_FC_GAIN_PITCH = (sbyte)EXT_FC_Gain_Pitch;

            // The angle limits use 16-bit signed fields. A value of 40000 would arrive as -25536.
            profile.ROLL_RC_MIN_ANGLE = (short)Roll_RC_Min_Angle;
            profile.ROLL_RC_MAX_ANGLE = (short)Roll_RC_Max_Angle;
            profile.ROLL_RC_MODE = (byte)Roll_RC_Mode;
            profile.ROLL_RC_LPF = (byte)Roll_RC_LPF;
            profile.ROLL_RC_SPEED = (byte)Roll_RC_Speed;
            profile.ROLL_RC_FOLLOW = (byte)Roll_RC_Follow;

            profile.PITCH_RC_MIN_ANGLE = (short)Pitch_RC_Min_Angle;
            profile.PITCH_RC_MAX_ANGLE = (short)Pitch_RC_Max_Angle;
            profile.PITCH_RC_MODE = (byte)Pitch_RC_Mode;
            profile.PITCH_RC_LPF = (byte)Pitch_RC_LPF;
            profile.PITCH_RC_SPEED = (byte)Pitch_RC_Speed;
            profile.PITCH_RC_FOLLOW = (byte)Pitch_RC_Follow;

            profile.YAW_RC_MIN_ANGLE = (short)Yaw_RC_Min_Angle;
            profile.YAW_RC_MAX_ANGLE = (short)Yaw_RC_Max_Angle;
            profile.YAW_RC_MODE = (byte)Yaw_RC_Mode;
            profile.YAW_RC_LPF = (byte)Yaw_RC_LPF;
            profile.YAW_RC_SPEED = (byte)Yaw_RC_Speed;
            profile.YAW_RC_FOLLOW = (byte)Yaw_RC_Follow;

            profile.GYRO_TRUST = (byte)Gyro_Trust;
            if (Use_Model)
                profile.USE_MODEL = 1;
            else
                profile.USE_MODEL = 0;
            profile.PWM_FREQ = (byte)PWM_Freq;
            profile.SERIAL_SPEED = (byte)Serial_Speed;

            profile.RC_TRIM_ROLL = (sbyte)RC_Trim_Roll;
            profile.RC_TRIM_PITCH = (sbyte)RC_Trim_Pitch;
            profile.RC_TRIM_YAW = (sbyte)RC_Trim_Yaw;

            profile.RC_DEADBAND = (byte)RC_Deadband;
            profile.RC_EXPO_RATE = (byte)RC_Expo_Rate;
            profile.RC_VIRT_MODE = (byte)RC_Virt_Mode;

            profile.RC_MAP_ROLL = (byte)RC_MAP_Roll;
            profile.RC_MAP_PITCH = (byte)RC_MAP_Pitch;
            profile.RC_MAP_YAW = (byte)RC_MAP_Yaw;
            profile.RC_MAP_CMD = (byte)RC_MAP_CMD;
            profile.RC_MAP_FC_ROLL = (byte)RC_MAP_FC_Roll;
            profile.RC_MAP_FC_PITCH = (byte)RC_MAP_FC_Pitch;

            profile.RC_MIX_FC_ROLL = (byte)RC_MIX_FC_Roll;
            profile.RC_MIX_FC_PITCH = (byte)RC_MIX_FC_Pitch;

            profile.FOLLOW_MODE = (byte)Follow_Mode;
            profile.FOLLOW_DEADBAND = (byte)Follow_Deadband;
            profile.FOLLOW_EXPO_RATE = (byte)Follow_Expo_Rate;

            profile.FOLLOW_OFFSET_ROLL = (sbyte)Follow_Offset_Roll;
            profile.FOLLOW_OFFSET_PITCH = (sbyte)Follow_Offset_Pitch;
            profile.FOLLOW_OFFSET_YAW = (sbyte)Follow_Offset_Yaw;

            profile.AXIS_TOP = (sbyte)AXIS_Top;
            profile.AXIS_RIGHT = (sbyte)AXIS_Right;

            profile.GYRO_LPF = (byte)Gyro_LPF;
            if (Gyro_Sens)
                profile.GYRO_SENS = 1;
            else
                profile.GYRO_SENS = 0;
            if (I2C_Internal_Pullups)
                profile.I2C_INTERNAL_PULLUPS = 1;
            else
                profile.I2C_INTERNAL_PULLUPS = 0;
            if (Skip_Gyro_Calibrate)
                profile.SKIP_GYRO_CALIB = 1;
            else
                profile.SKIP_GYRO_CALIB = 0;

            profile.RC_CMD_LOW = (byte)RC_CMD_Low;
            profile.RC_CMD_MID = (byte)RC_CMD_Mid;
            profile.RC_CMD_HIGH = (byte)RC_CMD_High;

            profile.MENU_CMD_1 = (byte)Menu_CMD_1;
            profile.MENU_CMD_2 = (byte)Menu_CMD_2;
            profile.MENU_CMD_3 = (byte)Menu_CMD_3;
            profile.MENU_CMD_4 = (byte)Menu_CMD_4;
            profile.MENU_CMD_5 = (byte)Menu_CMD_5;
            profile.MENU_CMD_LONG = (byte)Menu_CMD_Long;

            profile.OUTPUT_ROLL = (byte)Output_Roll;
            profile.OUTPUT_PITCH = (byte)Output_Pitch;
            profile.OUTPUT_YAW = (byte)Output_Yaw;

            profile.BAT_THRESHOLD_ALARM = (short)Battery_Threshold_Alarm;
            profile.BAT_THRESHOLD_MOTORS = (short)Battery_Threshold_Motors;
            profile.BAT_COMP_REF = (short)Battery_Compensate_Ref;
            profile.BEEPER_MODES = (byte)Beeper_Modes;

            profile.FOLLOW_ROLL_MIX_START = (byte)Follow_Roll_MIX_Start;
            profile.FOLLOW_ROLL_MIX_RANGE = (byte)Follow_Roll_MIX_Range;

            profile.BOOSTER_POWER_ROLL = (byte)Booster_Power_Roll;
            profile.BOOSTER_POWER_PITCH = (byte)Booster_Power_Pitch;
            profile.BOOSTER_POWER_YAW = (byte)Booster_Power_Yaw;

            profile.FOLLOW_SPEED_ROLL = (byte)Follow_Speed_Roll;
            profile.FOLLOW_SPEED_PITCH = (byte)Follow_Speed_Pitch;
            profile.FOLLOW_SPEED_YAW = (byte)Follow_Speed_Yaw;

            if (Frame_Angle_From_Motors)
                profile.FRAME_ANGLE_FROM_MOTORS = 1;
            else
                profile.FRAME_ANGLE_FROM_MOTORS = 0;

            // Sends the last current-profile number seen in a parameters or realtime-data reply,
            // or 0 if none has arrived.
            profile.CUR_PROFILE_ID = (byte)CUR_Profile_ID;

            // The struct is serialized with StructToBytes and framed by SendCommand. The payload
            // length must fit in the frame's single length byte.
            byte[] data = BGCProtocol.StructToBytes(profile, 105);
            await SendCommand(BGCProtocol.CMD_WRITE_PARAMS, data);
        }
        public async Task Reset()
        {
            await SendCommand(BGCProtocol.CMD_RESET);
        }

        /// <summary>
        /// The control struct is serialized with 13 as the second argument to StructToBytes and
        /// sent as the CMD_CONTROL payload.
        /// </summary>
        public async Task Control(BGCProtocol.SBGC_cmd_control_data controldata)
        {
            byte[] data = BGCProtocol.StructToBytes(controldata, 13);
            await SendCommand(BGCProtocol.CMD_CONTROL, data);
        }

        /// <summary>
        /// The trigger struct is serialized with 2 as the second argument and sent as the payload.
        /// </summary>
        public async Task TriggerPIN(BGCProtocol.SBGC_cmd_trigger_data triggerdata)
        {
            byte[] data = BGCProtocol.StructToBytes(triggerdata, 2);
            await SendCommand(BGCProtocol.CMD_TRIGGER_PIN, data);
        }
        /// <summary>
        /// Motor on and off are bare commands with empty payloads; no reply is dispatched for them.
        /// </summary>
        public async Task MotorsON()
        {
            await SendCommand(BGCProtocol.CMD_MOTORS_ON);
        }
        public async Task MotorsOFF()
        {
            await SendCommand(BGCProtocol.CMD_MOTORS_OFF);
        }

        /// <summary>
        /// The reply is parsed by AnalyzeGetAnglesPacket, the only path that updates the
        /// TargetSpeed properties.
        /// </summary>
        public async Task GetAngles()
        {
            await SendCommand(BGCProtocol.CMD_GET_ANGLES);
        }
        #endregion

        #region Notify

        /// <summary>
        /// Raised synchronously by OnPropertyChanged on the thread that assigned the property. For
        /// values from the board, that is the reading loop, not the UI context.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Extracts the property name from a lambda such as () =&gt; Roll_P and forwards it to the
        /// string overload. Bodies that are not a plain member access, or a null expression, are
        /// ignored and raise nothing.
        /// </summary>
        protected void OnPropertyChanged<T>(System.Linq.Expressions.Expression<Func<T>> expression)
        {
            String propertyName = null;

            if (expression != null)
            {
                if (expression.Body != null)
                {
                    if (expression.Body.NodeType == System.Linq.Expressions.ExpressionType.MemberAccess)
                    {
                        propertyName = ((System.Linq.Expressions.MemberExpression)(expression.Body)).Member.Name;
                        OnPropertyChanged(propertyName);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when no handler is attached; otherwise it invokes all handlers before
        /// returning.
        /// </summary>
        protected void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Events



        /// <summary>
        /// Wraps the message in event args and delivers it through RunOnUIThread. Without
        /// subscribers, nothing is created.
        /// </summary>
        private void RaiseMessageCreated(string message)
        {
            // The delegate is copied once, so the null check and the later invocation use the same
            // handler list even if someone unsubscribes in between.
            var ev = MessageCreated;
            if (ev != null)
            {
                var e = new MessageCreatedEventArgs()
                {
                    Message = message,
                };
                // The handler runs inline if the current context is the stored one; otherwise it
                // is posted and runs later on the UI context.
                RunOnUIThread(() => ev(this, e));
            }
        }

        /// <summary>
        /// Runs the action inline when already on the stored context, otherwise posts it
        /// asynchronously. If the stored context is null, threads without a current context also
        /// match and run the action inline.
        /// </summary>
        private void RunOnUIThread(Action action)
        {
            if (SynchronizationContext.Current == _uiSyncContext)
                action();
            else
                _uiSyncContext.Post((e) => action(), null);
        }
        /// <summary>
        /// The handler list arrives as a parameter, so the delegate read by the caller is the one
        /// invoked, even after later unsubscribes.
        /// </summary>
        private void RaiseEventOnUIThread(EventHandler ev)
        {
            if (ev != null)
                RunOnUIThread(() => ev(this, EventArgs.Empty));
        }
        /// <summary>
        /// The generic form of the same helper, for events that carry their own argument type.
        /// </summary>
        private void RaiseEventOnUIThread<TEventArgs>(EventHandler<TEventArgs> ev, TEventArgs e)
        {
            if (ev != null)
                RunOnUIThread(() => ev(this, e));
        }
        #endregion

    }
}
