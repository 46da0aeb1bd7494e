/*
 * Drives BGCCore over a PtyPair, with each test playing the board by hand. A test checks the exact
 * request frames the core writes, feeds hand-built reply frames, and asserts the properties the
 * core sets from them. Replies are applied asynchronously, so each test polls with Until on a
 * property set by that reply before asserting. xUnit builds a new instance for every test, so each
 * test gets its own pty pair and core, and Dispose disconnects the core before tearing the ptys
 * down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SimpleBGCProtocol;
using Xunit;
using static PtyPair;

public class SerialTests : IDisposable
{
    readonly PtyPair _pty = new PtyPair();
    readonly BGCCore _core;

    public SerialTests()
    {
        _core = new BGCCore(_pty.CorePort, 115200, null);
    }

    public void Dispose()
    {
        _core.Disconnect();
        _pty.Dispose();
    }

    /// <summary>
    /// Each short becomes two bytes in machine order, which is low byte first on little-endian
    /// hosts, as the protocol expects.
    /// </summary>
    static byte[] Shorts(params short[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    [Fact]
    public async Task BoardInfoReplySetsTheVersions()
    {
        await _core.ConnectAsync();
        await _core.GetBoardInfo();
        // A request with an empty body is 3E, the command (0x56 = 86), length 0, header sum 0x56,
        // and body sum 0.
        Assert.Equal(new byte[] {0x3E, 0x56, 0x00, 0x56, 0x00}, _pty.Read(5));

        // This is an 18-byte body with board version 30, shown as "3.0", and firmware 0x096F =
        // 2415 low byte first, shown as "2.41b5".
        _pty.Send(Frame(86, new byte[] {30, 0x6F, 0x09}.Concat(new byte[15]).ToArray()));

        Until(() => _core.FirmWareVersion != null);
        Assert.Equal("3.0", _core.BoardVersion);
        Assert.Equal("2.41b5", _core.FirmWareVersion);
    }

    [Fact]
    public async Task ParamsReplySetsThePropertiesAndWriteParamsSendsThemBack()
    {
        // Because 37 is odd, i * 37 + 11 mod 256 gives all 105 offsets distinct bytes, so any
        // field read from the wrong offset shows.
        var body = Enumerable.Range(0, 105).Select(i => (byte)(i * 37 + 11)).ToArray();
        body[0] = 2;
        // The flag fields are set to 1 so that the whole body, flags included, is expected back
        // byte for byte from WriteParams.
        foreach (var flag in new[] {"ROLL_INVERT", "PITCH_INVERT", "YAW_INVERT", "USE_MODEL", "GYRO_SENS",
                     "I2C_INTERNAL_PULLUPS", "SKIP_GYRO_CALIB", "FRAME_ANGLE_FROM_MOTORS"})
            body[(int)Marshal.OffsetOf<BGCProtocol.SBGC_cmd_read_params>(flag)] = 1;
        await _core.ConnectAsync();

        await _core.ReadParams(2);
        // This is the read request for profile 2: command 0x52, length 1, header sum 0x53, body
        // [02] and body sum 02.
        Assert.Equal(new byte[] {0x3E, 0x52, 0x01, 0x53, 0x02, 0x02}, _pty.Read(6));
        _pty.Send(Frame(82, body));
        // Offset 104 holds CUR_PROFILE_ID.
        Until(() => _core.CUR_Profile_ID == body[104]);
        Assert.Equal(2, _core.Profole_ID);
        Assert.Equal(body[1], _core.Roll_P);
        Assert.Equal((sbyte)body[20], _core.EXT_FC_Gain_Roll);
        Assert.Equal(BitConverter.ToInt16(body, 22), _core.Roll_RC_Min_Angle);
        Assert.True(_core.Gyro_Sens);

        await _core.WriteParams(2);
        // 110 bytes is the 105-byte body plus 5 framing bytes, under command 87.
        Assert.Equal(Frame(87, body), _pty.Read(110));
    }

    [Fact]
    public async Task AnglesReplySetsAnglesAndSpeeds()
    {
        await _core.ConnectAsync();
        await _core.GetAngles();
        Assert.Equal(new byte[] {0x3E, 0x49, 0x00, 0x49, 0x00}, _pty.Read(5));

        // Three shorts per axis for roll, pitch and yaw: angle, target angle and target speed. For
        // example, 4096 is 90 degrees, and a speed of 1000 becomes about 122.07.
        _pty.Send(Frame(73, Shorts(4096, -2048, 1000, 2048, 0, 0, -4096, 1024, -1000)));

        // Yaw's speed is non-zero only once this reply has been applied.
        Until(() => _core.TargetSpeed_Yaw != 0);
        Assert.Equal(new[] {90f, 45f, -90f}, new[] {_core.ActualAngle_Roll, _core.ActualAngle_Pitch, _core.ActualAngle_Yaw});
        Assert.Equal(new[] {-45f, 0f, 22.5f}, new[] {_core.TargetAngle_Roll, _core.TargetAngle_Pitch, _core.TargetAngle_Yaw});
        Assert.Equal(122.07, _core.TargetSpeed_Roll, 2);
        Assert.Equal(-122.07, _core.TargetSpeed_Yaw, 2);
    }

    [Fact]
    public async Task RealtimeDataReplySetsAnglesAndProfile()
    {
        await _core.ConnectAsync();
        await _core.GetRealTimeData();
        Assert.Equal(new byte[] {0x3E, 0x44, 0x00, 0x44, 0x00}, _pty.Read(5));

        // The six shorts start at offset 30: the roll, pitch and yaw angles, then their three
        // target angles. Eight zero bytes follow, then the profile byte at offset 50, giving a
        // 51-byte body.
        var body = new byte[30].Concat(Shorts(4096, -2048, 1024, 2048, -1024, -4096)).Concat(new byte[8]).Append((byte)2).ToArray();
        _pty.Send(Frame(68, body));

        Until(() => _core.CUR_Profile_ID == 2);
        Assert.Equal(new[] {90f, -45f, 22.5f}, new[] {_core.ActualAngle_Roll, _core.ActualAngle_Pitch, _core.ActualAngle_Yaw});
        Assert.Equal(new[] {45f, -22.5f, -90f}, new[] {_core.TargetAngle_Roll, _core.TargetAngle_Pitch, _core.TargetAngle_Yaw});
    }

    [Fact]
    public async Task CommandsSendTheirIdsAndBodies()
    {
        await _core.ConnectAsync();
        var expected = new List<byte>();
        // Each send is awaited before its frame is recorded, so the expected bytes follow send
        // order and can all be read in one go at the end.
        async Task Check(Task sent, byte[] frame)
        {
            await sent;
            expected.AddRange(frame);
        }

        await Check(_core.CalibrateACC(), Frame(65));
        await Check(_core.CalibrateGyro(), Frame(103));
        await Check(_core.CalibrateOffset(), Frame(79));
        // 1234 is 0x04D2, sent as D2 04. The header sum is 0x42 + 2 = 0x44, and the body sum is D2
        // + 04 = D6.
        await Check(_core.CalibrateBAT(new BGCProtocol.SBGC_cmd_calibrate_battery {ACTUAL_VOLTAGE = 1234}),
            new byte[] {0x3E, 0x42, 0x02, 0x44, 0xD2, 0x04, 0xD6});
        await Check(_core.CalibrateExtGain(), Frame(71));
        await Check(_core.CalibratePoles(), Frame(80));
        await Check(_core.UseDefaults(new BGCProtocol.SBGC_cmd_use_defaults {PROFILE_ID = 2}),
            new byte[] {0x3E, 0x46, 0x01, 0x47, 0x02, 0x02});
        await Check(_core.Reset(), Frame(114));
        // The 13-byte body is the mode byte (2 for MODE_ANGLE), then speed and angle as shorts for
        // each axis in turn. For example, -200 is 38 FF.
        await Check(_core.Control(new BGCProtocol.SBGC_cmd_control_data
            {
                mode = (byte)BGCProtocol.SBGC_control_mode.MODE_ANGLE, speedROLL = 10, angleROLL = 100,
                speedPITCH = 20, anglePITCH = -200, speedYAW = 30, angleYAW = 300
            }),
            Frame(67, 0x02, 0x0A, 0x00, 0x64, 0x00, 0x14, 0x00, 0x38, 0xFF, 0x1E, 0x00, 0x2C, 0x01));
        await Check(_core.TriggerPIN(new BGCProtocol.SBGC_cmd_trigger_data {pin = 3, state = 1}),
            new byte[] {0x3E, 0x54, 0x02, 0x56, 0x03, 0x01, 0x04});
        await Check(_core.MotorsON(), Frame(77));
        await Check(_core.MotorsOFF(), Frame(109));

        Assert.Equal(expected.ToArray(), _pty.Read(expected.Count));
    }

    [Fact]
    public async Task BadFramesAreDroppedAndNothingIsSentBeforeConnecting()
    {
        var versions = new List<string>();
        _core.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == "BoardVersion") versions.Add(_core.BoardVersion);
        };
        // This is sent before connecting, and the first bytes read are the angles request, so
        // nothing went out for it.
        await _core.GetBoardInfo();
        await _core.ConnectAsync();
        await _core.GetAngles();
        Assert.Equal(Frame(73), _pty.Read(5));

        var badHeader = Frame(86, new byte[] {99}.Concat(new byte[17]).ToArray());
        // A zeroed header sum makes this frame fail the header check.
        badHeader[3] = 0;
        var badBody = Frame(86, new byte[] {88}.Concat(new byte[17]).ToArray());
        // Index 22 is the body checksum (4 header bytes + 18 body bytes), so this frame fails the
        // body check.
        badBody[22]++;
        _pty.Send(badHeader.Concat(badBody).Concat(Frame(86, new byte[] {30}.Concat(new byte[17]).ToArray())).ToArray());

        Until(() => _core.BoardVersion != null);
        // The pause lets any late event from the bad frames show up in versions before the
        // assertion.
        Thread.Sleep(100);
        Assert.Equal(new[] {"3.0"}, versions);
    }

    [Fact]
    public async Task DisconnectEndsQuietlyAndAClosedPortBreaksTheConnection()
    {
        var broken = 0;
        _core.ConnectionBroken += (s, e) => broken++;
        await _core.ConnectAsync();
        // A requested Disconnect must not raise ConnectionBroken.
        _core.Disconnect();
        Thread.Sleep(300);
        Assert.False(_core.IsConnected);
        Assert.Equal(0, broken);

        var other = new BGCCore(_pty.CorePort, 115200, null);
        other.ConnectionBroken += (s, e) => broken++;
        await other.ConnectAsync();
        // Closing the port under a connected core must raise ConnectionBroken exactly once.
        other.Connection.Close();
        Until(() => broken == 1);
    }

    [Fact]
    public async Task HandlerExceptionEndsTheLoopAClosedPortReadsNothingAndFailedWriteIsReported()
    {
        string message = null;
        _core.MessageCreated += (s, e) => message = e.Message;
        // The handler throws on the first property change, and the message must come out through
        // MessageCreated.
        _core.PropertyChanged += (s, e) => throw new InvalidOperationException("handler failed");
        await _core.ConnectAsync();
        _pty.Send(Frame(86, new byte[18]));
        Until(() => message != null);
        Assert.Contains("handler failed", message);

        _core.Disconnect();
        var connection = new SerialPortConnection(_pty.CorePort);
        Exception reported = null;
        connection.ExceptionThrown += (s, e) => reported = e.Exception;
        connection.Open();
        connection.Close();
        // Reads on a closed connection return 0 rather than throwing.
        Assert.Equal(0, connection.Read(new byte[1], 0, 1));
        Assert.Equal(0, await connection.ReadAsync(new byte[1], 0, 1));
        Assert.Null(reported);
        // The failed write does not throw here. Its InvalidOperationException is delivered through
        // ExceptionThrown.
        connection.Write(new byte[] {1}, 0, 1);
        Assert.IsType<InvalidOperationException>(reported);
    }
}
