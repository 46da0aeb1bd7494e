/*
 * Defines the controller's serial command codes and binary payload layouts, plus helpers that
 * convert between byte arrays and those layouts. Every struct uses sequential layout with Pack=1
 * and an explicit Size equal to the sum of its fields, so marshaling maps bytes one-to-one with no
 * padding. BytesToStruct turns a received payload into a struct, StructToBytes turns an outgoing
 * struct into bytes, and SubBytes slices a payload out of a larger buffer. Paired layouts such as
 * read_params and read_params_3x place fields at different offsets, so the struct chosen must
 * match the command whose payload is being read.
 */
using System;
using System.Runtime.InteropServices;

namespace SimpleBGCProtocol
{
    public class BGCProtocol
    {
        /// <summary>
        /// Members are stored as a byte in SBGC_cmd_control_data.mode, so any new value must stay
        /// within 0 to 255.
        /// </summary>
        public enum SBGC_control_mode
        {
            MODE_NO_CONTROL = 0,
            MODE_SPEED = 1,
            MODE_ANGLE = 2,
            MODE_SPEED_ANGLE = 3,
            MODE_RC = 4
        }

        /// <summary>
        /// Totals 18 bytes: 1 + 2 + 1 + 2 for the leading fields plus 12 reserved. FIRMWARE_VER
        /// starts at the odd offset 1, which only Pack=1 allows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, Size=18)]
        public struct SBGC_cmd_board_info
        {
            public byte BOARD_VER;
            public ushort FIRMWARE_VER;
            public byte DEBUG_MODE;
            public ushort BOARD_FEATURES;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=12)]
            public byte[] reserved;
        }

        /// <summary>
        /// Totals 69 bytes from three fixed arrays, 9 + 12 + 48. Reading through BytesToStruct
        /// allocates each array at exactly its SizeConst length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, Size=69)]
        public struct SBGC_cmd_board_info_3x
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=9)]
            public byte[] deviceID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=12)]
            public byte[] mcuID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=48)]
            public byte[] reserved;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1, Size=2)]
        public struct SBGC_cmd_calibrate_battery
        {
            public ushort ACTUAL_VOLTAGE;
        }

        /// <summary>
        /// Totals 5 bytes: one command code followed by 4 data bytes, the same shape as
        /// SBGC_cmd_error.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, Size=5)]
        public struct SBGC_cmd_confirm
        {
            public byte CMD;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
            public byte[] DATA;
        }

        /// <summary>
        /// Totals 13 bytes: a mode byte, then speed and angle shorts for roll, pitch and yaw in
        /// that order. DEGREE_TO_ANGLE returns int, so its result needs a cast to short here, and
        /// an unchecked cast wraps values outside the short range.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, Size=13)]
        public struct SBGC_cmd_control_data
        {
            public byte mode;
            public short speedROLL;
            public short angleROLL;
            public short speedPITCH;
            public short anglePITCH;
            public short speedYAW;
            public short angleYAW;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1, Size=5)]
        public struct SBGC_cmd_error
        {
            public byte ERROR_CODE;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
            public byte[] ERROR_DATA;
        }

        /// <summary>
        /// Totals 18 bytes: nine shorts in three per-axis groups of angle, RC angle and RC speed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, Size=18)]
        public struct SBGC_cmd_get_angles
        {
            public short ROLL_ANGLE;
            public short ROLL_RC_ANGLE;
            public short ROLL_RC_SPEED;
            public short PITCH_ANGLE;
            public short PITCH_RC_ANGLE;
            public short PITCH_RC_SPEED;
            public short YAW_ANGLE;
            public short YAW_RC_ANGLE;
            public short YAW_RC_SPEED;
        }

        /// <summary>
        /// Totals 105 bytes: 87 one-byte fields plus 9 shorts (three RC min/max pairs and three
        /// battery values), so GYRO_LPF sits at offset 72.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, Size=105)]
        public struct SBGC_cmd_read_params
        {
            public byte PROFILE_ID;
            public byte ROLL_P;
            public byte ROLL_I;
            public byte ROLL_D;
            public byte ROLL_POWER;
            public byte ROLL_INVERT;
            public byte ROLL_POLES;
            public byte PITCH_P;
            public byte PITCH_I;
            public byte PITCH_D;
            public byte PITCH_POWER;
            public byte PITCH_INVERT;
            public byte PITCH_POLES;
            public byte YAW_P;
            public byte YAW_I;
            public byte YAW_D;
            public byte YAW_POWER;
            public byte YAW_INVERT;
            public byte YAW_POLES;
            public byte ACC_LIMITER;
            public sbyte EXT_FC_GAIN_ROLL;
            public sbyte EXT_FC_GAIN_PITCH;
            public short ROLL_RC_MIN_ANGLE;
            public short ROLL_RC_MAX_ANGLE;
            public byte ROLL_RC_MODE;
            public byte ROLL_RC_LPF;
            public byte ROLL_RC_SPEED;
            public byte ROLL_RC_FOLLOW;
            public short PITCH_RC_MIN_ANGLE;
            public short PITCH_RC_MAX_ANGLE;
            public byte PITCH_RC_MODE;
            public byte PITCH_RC_LPF;
            public byte PITCH_RC_SPEED;
            public byte PITCH_RC_FOLLOW;
            public short YAW_RC_MIN_ANGLE;
            public short YAW_RC_MAX_ANGLE;
            public byte YAW_RC_MODE;
            public byte YAW_RC_LPF;
            public byte YAW_RC_SPEED;
            public byte YAW_RC_FOLLOW;
            public byte GYRO_TRUST;
            public byte USE_MODEL;
            public byte PWM_FREQ;
            public byte SERIAL_SPEED;
            public sbyte RC_TRIM_ROLL;
            public sbyte RC_TRIM_PITCH;
            public sbyte RC_TRIM_YAW;
            public byte RC_DEADBAND;
            public byte RC_EXPO_RATE;
            public byte RC_VIRT_MODE;
            public byte RC_MAP_ROLL;
            public byte RC_MAP_PITCH;
            public byte RC_MAP_YAW;
            public byte RC_MAP_CMD;
            public byte RC_MAP_FC_ROLL;
            public byte RC_MAP_FC_PITCH;
            public byte RC_MIX_FC_ROLL;
            public byte RC_MIX_FC_PITCH;
            public byte FOLLOW_MODE;
            public byte FOLLOW_DEADBAND;
            public byte FOLLOW_EXPO_RATE;
            public sbyte FOLLOW_OFFSET_ROLL;
            public sbyte FOLLOW_OFFSET_PITCH;
            public sbyte FOLLOW_OFFSET_YAW;
            public sbyte AXIS_TOP;
            public sbyte AXIS_RIGHT;
            public byte GYRO_LPF;
            public byte GYRO_SENS;
            public byte I2C_INTERNAL_PULLUPS;
            public byte SKIP_GYRO_CALIB;
            public byte RC_CMD_LOW;
            public byte RC_CMD_MID;
            public byte RC_CMD_HIGH;
            public byte MENU_CMD_1;
            public byte MENU_CMD_2;
            public byte MENU_CMD_3;
            public byte MENU_CMD_4;
            public byte MENU_CMD_5;
            public byte MENU_CMD_LONG;
            public byte OUTPUT_ROLL;
            public byte OUTPUT_PITCH;
            public byte OUTPUT_YAW;
            public short BAT_THRESHOLD_ALARM;
            public short BAT_THRESHOLD_MOTORS;
            public short BAT_COMP_REF;
            public byte BEEPER_MODES;
            public byte FOLLOW_ROLL_MIX_START;
            public byte FOLLOW_ROLL_MIX_RANGE;
            public byte BOOSTER_POWER_ROLL;
            public byte BOOSTER_POWER_PITCH;
            public byte BOOSTER_POWER_YAW;
            public byte FOLLOW_SPEED_ROLL;
            public byte FOLLOW_SPEED_PITCH;
            public byte FOLLOW_SPEED_YAW;
            public byte FRAME_ANGLE_FROM_MOTORS;
            public byte CUR_PROFILE_ID;
        }

        /// <summary>
        /// Totals 134 bytes. This matches SBGC_cmd_read_params up to AXIS_RIGHT, then inserts three
        /// frame fields that push every later offset up by 3 (GYRO_LPF moves from 72 to 75). It
        /// also adds 25 reserved bytes and CUR_IMU before CUR_PROFILE_ID.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, Size=134)]
        public struct SBGC_cmd_read_params_3x
        {
            public byte PROFILE_ID;
            public byte ROLL_P;
            public byte ROLL_I;
            public byte ROLL_D;
            public byte ROLL_POWER;
            public byte ROLL_INVERT;
            public byte ROLL_POLES;
            public byte PITCH_P;
            public byte PITCH_I;
            public byte PITCH_D;
            public byte PITCH_POWER;
            public byte PITCH_INVERT;
            public byte PITCH_POLES;
            public byte YAW_P;
            public byte YAW_I;
            public byte YAW_D;
            public byte YAW_POWER;
            public byte YAW_INVERT;
            public byte YAW_POLES;
            public byte ACC_LIMITER;
            public sbyte EXT_FC_GAIN_ROLL;
            public sbyte EXT_FC_GAIN_PITCH;
            public short ROLL_RC_MIN_ANGLE;
            public short ROLL_RC_MAX_ANGLE;
            public byte ROLL_RC_MODE;
            public byte ROLL_RC_LPF;
            public byte ROLL_RC_SPEED;
            public byte ROLL_RC_FOLLOW;
            public short PITCH_RC_MIN_ANGLE;
            public short PITCH_RC_MAX_ANGLE;
            public byte PITCH_RC_MODE;
            public byte PITCH_RC_LPF;
            public byte PITCH_RC_SPEED;
            public byte PITCH_RC_FOLLOW;
            public short YAW_RC_MIN_ANGLE;
            public short YAW_RC_MAX_ANGLE;
            public byte YAW_RC_MODE;
            public byte YAW_RC_LPF;
            public byte YAW_RC_SPEED;
            public byte YAW_RC_FOLLOW;
            public byte GYRO_TRUST;
            public byte USE_MODEL;
            public byte PWM_FREQ;
            public byte SERIAL_SPEED;
            public sbyte RC_TRIM_ROLL;
            public sbyte RC_TRIM_PITCH;
            public sbyte RC_TRIM_YAW;
            public byte RC_DEADBAND;
            public byte RC_EXPO_RATE;
            public byte RC_VIRT_MODE;
            public byte RC_MAP_ROLL;
            public byte RC_MAP_PITCH;
            public byte RC_MAP_YAW;
            public byte RC_MAP_CMD;
            public byte RC_MAP_FC_ROLL;
            public byte RC_MAP_FC_PITCH;
            public byte RC_MIX_FC_ROLL;
            public byte RC_MIX_FC_PITCH;
            public byte FOLLOW_MODE;
            public byte FOLLOW_DEADBAND;
            public byte FOLLOW_EXPO_RATE;
            public sbyte FOLLOW_OFFSET_ROLL;
            public sbyte FOLLOW_OFFSET_PITCH;
            public sbyte FOLLOW_OFFSET_YAW;
            public sbyte AXIS_TOP;
            public sbyte AXIS_RIGHT;
            public sbyte FRAME_AXIS_TOP;
            public sbyte FRAME_AXIS_RIGHT;
            public byte FRAME_IMU_POS;
            public byte GYRO_LPF;
            public byte GYRO_SENS;
            public byte I2C_INTERNAL_PULLUPS;
            public byte SKIP_GYRO_CALIB;
            public byte RC_CMD_LOW;
            public byte RC_CMD_MID;
            public byte RC_CMD_HIGH;
            public byte MENU_CMD_1;
            public byte MENU_CMD_2;
            public byte MENU_CMD_3;
            public byte MENU_CMD_4;
            public byte MENU_CMD_5;
            public byte MENU_CMD_LONG;
            public byte OUTPUT_ROLL;
            public byte OUTPUT_PITCH;
            public byte OUTPUT_YAW;
            public short BAT_THRESHOLD_ALARM;
            public short BAT_THRESHOLD_MOTORS;
            public short BAT_COMP_REF;
            public byte BEEPER_MODES;
            public byte FOLLOW_ROLL_MIX_START;
            public byte FOLLOW_ROLL_MIX_RANGE;
            public byte BOOSTER_POWER_ROLL;
            public byte BOOSTER_POWER_PITCH;
            public byte BOOSTER_POWER_YAW;
            public byte FOLLOW_SPEED_ROLL;
            public byte FOLLOW_SPEED_PITCH;
            public byte FOLLOW_SPEED_YAW;
            public byte FRAME_ANGLE_FROM_MOTORS;
            /// <summary>
            /// The 25 reserved bytes start at offset 107 and place CUR_IMU and CUR_PROFILE_ID at
            /// offsets 132 and 133, the last two bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=25)]
            public byte[] RESERVED_BYTES;
            public byte CUR_IMU;
            public byte CUR_PROFILE_ID;
        }

        /// <summary>
        /// Totals 51 bytes: 21 shorts (42 bytes) and two ushorts (4 bytes), then ERROR_CODE at 46,
        /// BAT_LEVEL at 47–48, and OTHER_FLAGS and CUR_PROFILE. Pack=1 lets BAT_LEVEL start at an
        /// odd offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, Size=51)]
        public struct SBGC_cmd_realtime_data
        {
            public short ROLL_ACC;
            public short ROLL_GYRO;
            public short PITCH_ACC;
            public short PITCH_GYRO;
            public short YAW_ACC;
            public short YAW_GYRO;
            public short DEBUG1;
            public short DEBUG2;
            public short DEBUG3;
            public short DEBUG4;
            public short RC_ROLL;
            public short RC_PITCH;
            public short RC_YAW;
            public short RC_CMD;
            public short EXT_FC_ROLL;
            public short ANGLE_ROLL;
            public short ANGLE_PITCH;
            public short ANGLE_YAW;
            public short RC_ANGLE_ROLL;
            public short RC_ANGLE_PITCH;
            public short RC_ANGLE_YAW;
            public ushort CYCLE_TIME;
            public ushort I2C_ERROR_COUNT;
            public byte ERROR_CODE;
            public ushort BAT_LEVEL;
            public byte OTHER_FLAGS;
            public byte CUR_PROFILE;
        }

        /// <summary>
        /// Totals 60 bytes. Adding EXT_FC_PITCH and three frame angles gives 25 shorts, which
        /// pushes ERROR_CODE to offset 54 and BAT_LEVEL to 55. CUR_IMU is inserted before
        /// CUR_PROFILE.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, Size=60)]
        public struct SBGC_cmd_realtime_data_3x
        {
            public short ROLL_ACC;
            public short ROLL_GYRO;
            public short PITCH_ACC;
            public short PITCH_GYRO;
            public short YAW_ACC;
            public short YAW_GYRO;
            public short DEBUG1;
            public short DEBUG2;
            public short DEBUG3;
            public short DEBUG4;
            public short RC_ROLL;
            public short RC_PITCH;
            public short RC_YAW;
            public short RC_CMD;
            public short EXT_FC_ROLL;
            public short EXT_FC_PITCH;
            public short ANGLE_ROLL;
            public short ANGLE_PITCH;
            public short ANGLE_YAW;
            public short FRAME_ANGLE_ROLL;
            public short FRMAE_ANGLE_PITCH;
            public short FRAME_ANGLE_YAW;
            public short RC_ANGLE_ROLL;
            public short RC_ANGLE_PITCH;
            public short RC_ANGLE_YAW;
            public ushort CYCLE_TIME;
            public ushort I2C_ERROR_COUNT;
            public byte ERROR_CODE;
            public ushort BAT_LEVEL;
            public byte OTHER_FLAGS;
            public byte CUR_IMU;
            public byte CUR_PROFILE;
        }

        /// <summary>
        /// Totals 2 bytes: an unsigned pin number and a signed state value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, Size=2)]
        public struct SBGC_cmd_trigger_data
        {
            public byte pin;
            public sbyte state;
        }

        /// <summary>
        /// This and SBGC_Out_cmd_read_params share the same one-byte layout holding a profile id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1, Size=1)]
        public struct SBGC_cmd_use_defaults
        {
            public byte PROFILE_ID;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1, Size=1)]
        public struct SBGC_Out_cmd_read_params
        {
            public byte PROFILE_ID;
        }

        public const byte SBGC_Character = 62;
        public const byte CMD_READ_PARAMS = 82;
        public const byte CMD_WRITE_PARAMS = 87;
        public const byte CMD_REALTIME_DATA = 68;
        public const byte CMD_BOARD_INFO = 86;
        public const byte CMD_CALIB_ACC = 65;
        public const byte CMD_CALIB_GYRO = 103;
        public const byte CMD_CALIB_EXT_GAIN = 71;
        public const byte CMD_USE_DEFAULT = 70;
        public const byte CMD_CALIB_POLES = 80;
        public const byte CMD_RESET = 114;
        public const byte CMD_HELPER_DATA = 72;
        public const byte CMD_CALIB_OFFSET = 79;
        public const byte CMD_CALIB_BAT = 66;
        public const byte CMD_MOTORS_ON = 77;
        public const byte CMD_MOTORS_OFF = 109;
        public const byte CMD_CONTROL = 67;
        public const byte CMD_TRIGGER_PIN = 84;
        public const byte CMD_EXECUTE_MENU = 69;
        public const byte CMD_GET_ANGLES = 73;
        /// <summary>
        /// Shares the value 67 with CMD_CONTROL, so a switch on the command byte cannot list both
        /// as case labels.
        /// </summary>
        public const byte CMD_CONFIRM = 67;
        public const byte CMD_BOARD_INFO_3 = 20;
        public const byte CMD_READ_PARAMS_3 = 21;
        public const byte CMD_WRITE_PARAMS_3 = 22;
        public const byte CMD_REALTIME_DATA_3 = 23;
        public const byte CMD_SELECT_IMU_3 = 24;
        public const byte CMD_ERROR = 0xff;
        public const double SBGC_SPEED_SCALE = 8.191750000267666;

        /// <summary>
        /// Copies length bytes from startIndex into unmanaged memory and marshals them into T. Null
        /// or empty input returns default(T), which for these structs means zeroed numbers and null
        /// arrays. length should equal T's declared Size so every field comes from copied bytes,
        /// and startIndex + length must lie within the array.
        /// </summary>
        public static T BytesToStruct<T>(byte[] bytes, int startIndex, int length)
        {
            if (bytes == null)
            {
                return default(T);
            }
            if (bytes.Length == 0)
            {
                return default(T);
            }
            var ptr = Marshal.AllocHGlobal(length);
            T result;
            try
            {
                Marshal.Copy(bytes, startIndex, ptr, length);
                result = Marshal.PtrToStructure<T>(ptr);
            }
            catch (Exception e)
            {
                // Any failure, including a source array too short for the range, surfaces as a
                // plain Exception carrying only the original message text.
                throw new Exception("Error in BytesToStruct ! " + e.Message);
            }
            finally
            {
                // Runs on both success and failure, so the unmanaged buffer is released once per
                // call.
                Marshal.FreeHGlobal(ptr);
            }
            return result;
        }

        /// <summary>
        /// The factor equals 360/16384 exactly. For example, 4096 gives 90.0 and -8192 gives
        /// -180.0.
        /// </summary>
        public static double ANGLE_TO_DEGREE(double angle)
        {
            return angle*0.02197265625;
        }

        /// <summary>
        /// Inverts ANGLE_TO_DEGREE, but the int cast truncates toward zero. For example, 90.0 gives
        /// 4096, 0.03 gives 1 (from 1.365), and -0.03 gives -1, so a round trip can lose up to one
        /// unit.
        /// </summary>
        public static int DEGREE_TO_ANGLE(double degree)
        {
            return (int) (degree/0.02197265625);
        }

        /// <summary>
        /// size should equal the struct's declared Size, for example 13 for SBGC_cmd_control_data,
        /// so the returned array holds exactly its wire bytes.
        /// </summary>
        public static byte[] StructToBytes(object structObj, int size)
        {
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                // false is passed because the freshly allocated buffer holds no earlier structure
                // whose contents would need freeing.
                Marshal.StructureToPtr(structObj, ptr, false);
                var destination = new byte[size];
                Marshal.Copy(ptr, destination, 0, size);
                return destination;
            }
            catch (Exception e)
            {
                throw new Exception("Error in StructToBytes ! " + e.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Copies count bytes starting at begin. For example, {10,20,30,40} with begin 1 and count
        /// 2 gives {20,30}. A count of 0 returns an empty array, a range past the end throws
        /// IndexOutOfRangeException, and a negative count throws OverflowException when the array
        /// is created.
        /// </summary>
        public static byte[] SubBytes(byte[] src, int begin, int count)
        {
            var result = new byte[count];
            for (var i = begin; i < (begin + count); i++)
            {
                result[i - begin] = src[i];
            }
            return result;
        }
    }
}
