// Stand-in for the gimbal controller board, a device that cannot be had here. It speaks the
// frame protocol of src/ on standard input and output; stubs/board.sh gives it a serial port
// through socat. It answers board info, params, angles and realtime data from its own state,
// stores written params per profile, and logs every frame it receives on standard error.
using System;
using System.Collections.Generic;
using System.IO;
using SimpleBGCProtocol;

/// <summary>
/// Answers board info, params, angles and realtime data with frames built from its own fields, and
/// keeps written params per profile in memory. Calibration, motor, reset and trigger commands are
/// logged but get no reply and have no effect, whereas a real board acts on them.
/// </summary>
class Board
{
    static readonly Stream Output = Console.OpenStandardOutput();
    static readonly Dictionary<byte, byte[]> Profiles = new Dictionary<byte, byte[]>();
    static short Roll, Pitch, Yaw;

    static void Main()
    {
        var input = Console.OpenStandardInput();
        var header = new byte[4];
        while (ReadExactly(input, header, 0, 1))
        {
            if (header[0] != BGCProtocol.SBGC_Character || !ReadExactly(input, header, 1, 3))
                continue;
            if ((byte)(header[1] + header[2]) != header[3])
                continue;
            var body = new byte[header[2] + 1];
            if (!ReadExactly(input, body, 0, body.Length))
                return;
            byte sum = 0;
            for (var i = 0; i < header[2]; i++)
                sum += body[i];
            if (sum != body[header[2]])
                continue;
            Array.Resize(ref body, header[2]);
            Console.Error.WriteLine("cmd {0} body [{1}]", header[1], BitConverter.ToString(body));
            Handle(header[1], body);
        }
    }

    static void Handle(byte cmd, byte[] body)
    {
        switch (cmd)
        {
            case BGCProtocol.CMD_BOARD_INFO:
                Reply(cmd, BGCProtocol.StructToBytes(new BGCProtocol.SBGC_cmd_board_info
                    {BOARD_VER = 30, FIRMWARE_VER = 2415, reserved = new byte[12]}, 18));
                break;
            case BGCProtocol.CMD_READ_PARAMS:
                Reply(cmd, Profile(body[0]));
                break;
            case BGCProtocol.CMD_WRITE_PARAMS:
                Profiles[body[0]] = body;
                break;
            case BGCProtocol.CMD_USE_DEFAULT:
                Profiles.Remove(body[0]);
                break;
            case BGCProtocol.CMD_GET_ANGLES:
                Reply(cmd, BGCProtocol.StructToBytes(new BGCProtocol.SBGC_cmd_get_angles
                {
                    ROLL_ANGLE = Roll, ROLL_RC_ANGLE = Roll, PITCH_ANGLE = Pitch, PITCH_RC_ANGLE = Pitch,
                    YAW_ANGLE = Yaw, YAW_RC_ANGLE = Yaw
                }, 18));
                break;
            case BGCProtocol.CMD_REALTIME_DATA:
                Reply(cmd, BGCProtocol.StructToBytes(new BGCProtocol.SBGC_cmd_realtime_data
                {
                    ANGLE_ROLL = Roll, RC_ANGLE_ROLL = Roll, ANGLE_PITCH = Pitch, RC_ANGLE_PITCH = Pitch,
                    ANGLE_YAW = Yaw, RC_ANGLE_YAW = Yaw
                }, 51));
                break;
            case BGCProtocol.CMD_CONTROL:
                var control = BGCProtocol.BytesToStruct<BGCProtocol.SBGC_cmd_control_data>(body, 0, 13);
                if (control.mode == (byte)BGCProtocol.SBGC_control_mode.MODE_ANGLE)
                {
                    // The angles jump straight to the target and the per-axis speeds are ignored,
                    // whereas a real board's motors turn toward the target at the given speed.
                    Roll = control.angleROLL;
                    Pitch = control.anglePITCH;
                    Yaw = control.angleYAW;
                }
                break;
        }
    }

    /// <summary>
    /// A profile that was never written, or was put back with CMD_USE_DEFAULT, has the defaults.
    /// </summary>
    static byte[] Profile(byte id)
    {
        if (Profiles.TryGetValue(id, out var stored))
            return stored;
        return BGCProtocol.StructToBytes(new BGCProtocol.SBGC_cmd_read_params
        {
            PROFILE_ID = id,
            ROLL_P = 10, ROLL_I = 10, ROLL_D = 10, ROLL_POWER = 120, ROLL_POLES = 14,
            PITCH_P = 10, PITCH_I = 10, PITCH_D = 10, PITCH_POWER = 120, PITCH_POLES = 14,
            YAW_P = 10, YAW_I = 10, YAW_D = 10, YAW_POWER = 120, YAW_POLES = 14,
            GYRO_TRUST = 100, AXIS_TOP = 1, AXIS_RIGHT = 2, BAT_THRESHOLD_ALARM = -1020
        }, 105);
    }

    static void Reply(byte cmd, byte[] body)
    {
        var frame = new byte[body.Length + 5];
        frame[0] = BGCProtocol.SBGC_Character;
        frame[1] = cmd;
        frame[2] = (byte)body.Length;
        frame[3] = (byte)(cmd + body.Length);
        body.CopyTo(frame, 4);
        foreach (var b in body)
            frame[frame.Length - 1] += b;
        Output.Write(frame, 0, frame.Length);
        Output.Flush();
    }

    static bool ReadExactly(Stream input, byte[] buffer, int offset, int count) =>
        input.ReadAtLeast(buffer.AsSpan(offset, count), count, false) == count;
}
