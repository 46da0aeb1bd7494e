/*
 * Pins the byte layout of the protocol structs and the unit conversions in BGCProtocol. Fields are
 * marshalled little-endian at fixed offsets, and bytes convert back to an equal struct. Missing
 * input gives a default struct, and short input or an out-of-range slice fails.
 */
using System;
using SimpleBGCProtocol;
using Xunit;

public class ProtocolTests
{
    [Fact]
    public void ParamsStructKeepsItsWireOffsetsThroughBothWays()
    {
        var profile = new BGCProtocol.SBGC_cmd_read_params
        {
            PROFILE_ID = 2, EXT_FC_GAIN_ROLL = -5, ROLL_RC_MIN_ANGLE = -300, AXIS_TOP = -1,
            GYRO_SENS = 1, BAT_THRESHOLD_ALARM = 0x1234, FRAME_ANGLE_FROM_MOTORS = 1, CUR_PROFILE_ID = 7
        };

        var bytes = BGCProtocol.StructToBytes(profile, 105);

        Assert.Equal(105, bytes.Length);
        Assert.Equal(2, bytes[0]);
        // EXT_FC_GAIN_ROLL is a signed byte, so -5 becomes 0xFB at offset 20.
        Assert.Equal(0xFB, bytes[20]);
        // -300 is the short 0xFED4, stored low byte first at offset 22.
        Assert.Equal(new byte[] {0xD4, 0xFE}, BGCProtocol.SubBytes(bytes, 22, 2));
        Assert.Equal(0xFF, bytes[70]);
        Assert.Equal(1, bytes[73]);
        // 0x1234 is stored low byte first at offset 88.
        Assert.Equal(new byte[] {0x34, 0x12}, BGCProtocol.SubBytes(bytes, 88, 2));
        Assert.Equal(1, bytes[103]);
        Assert.Equal(7, bytes[104]);
        Assert.Equal(profile, BGCProtocol.BytesToStruct<BGCProtocol.SBGC_cmd_read_params>(bytes, 0, 105));
    }

    [Fact]
    public void BytesToStructGivesTheDefaultForNoInputAndFailsPastTheEnd()
    {
        // Null or empty input gives the default struct. A non-empty buffer shorter than the size
        // throws an exception whose message starts with the prefix below.
        Assert.Equal(default(BGCProtocol.SBGC_cmd_get_angles), BGCProtocol.BytesToStruct<BGCProtocol.SBGC_cmd_get_angles>(null, 0, 18));
        Assert.Equal(default(BGCProtocol.SBGC_cmd_get_angles), BGCProtocol.BytesToStruct<BGCProtocol.SBGC_cmd_get_angles>(new byte[0], 0, 18));
        var e = Assert.ThrowsAny<Exception>(() => BGCProtocol.BytesToStruct<BGCProtocol.SBGC_cmd_get_angles>(new byte[10], 0, 18));
        Assert.StartsWith("Error in BytesToStruct", e.Message);
    }

    [Fact]
    public void AnglesConvertAtTheBoardsScaleAndTruncateTowardZero()
    {
        // The scale is 4096 units per 90 degrees, about 0.022 degrees per unit.
        Assert.Equal(90.0, BGCProtocol.ANGLE_TO_DEGREE(4096));
        Assert.Equal(-45.0, BGCProtocol.ANGLE_TO_DEGREE(-2048));
        Assert.Equal(4096, BGCProtocol.DEGREE_TO_ANGLE(90));
        // 45.01 * 4096 / 90 is about 2048.46, and the fraction is cut off.
        Assert.Equal(2048, BGCProtocol.DEGREE_TO_ANGLE(45.01));
        // -0.03 * 4096 / 90 is about -1.37. Truncating toward zero gives -1, where flooring would
        // give -2.
        Assert.Equal(-1, BGCProtocol.DEGREE_TO_ANGLE(-0.03));
    }

    [Fact]
    public void SubBytesCopiesTheRangeAndFailsPastTheEnd()
    {
        Assert.Equal(new byte[] {2, 3}, BGCProtocol.SubBytes(new byte[] {1, 2, 3, 4}, 1, 2));
        Assert.Empty(BGCProtocol.SubBytes(new byte[] {1, 2, 3, 4}, 4, 0));
        // Offset 3 plus count 2 runs past the fourth byte.
        Assert.Throws<IndexOutOfRangeException>(() => BGCProtocol.SubBytes(new byte[] {1, 2, 3, 4}, 3, 2));
    }
}
