/*
 * Round-trips BGCCore's profile file. Every saved int and bool property gets a distinct value and
 * is written with WriteProfile. The values are then read back both from the file and from its
 * text, and each must compare equal. Further tests pin the exact text spellings of the flags and
 * check that a document with the wrong root element throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SimpleBGCProtocol;
using Xunit;

public class ProfileTests
{
    // Every settable int and bool property but these four is saved in the profile file.
    static readonly string[] NotSaved = {"Profole_ID", "CUR_Profile_ID", "Frame_IMU_Position", "CUR_IMU_Type"};

    /// <summary>
    /// Reflection picks the public, settable int and bool properties, so a property of either type
    /// added to BGCCore is checked here without further edits.
    /// </summary>
    static PropertyInfo[] Saved() => typeof(BGCCore).GetProperties()
        .Where(p => p.CanWrite && (p.PropertyType == typeof(int) || p.PropertyType == typeof(bool)))
        .Where(p => !NotSaved.Contains(p.Name)).ToArray();

    static BGCCore NewCore() => new BGCCore("/dev/null", 115200, null);

    [Fact]
    public void ProfileSurvivesWriteAndRead()
    {
        var saved = NewCore();
        var properties = Saved();
        // Ints get 100 + i so that two fields swapped in the file read back as different values.
        // Bools get true because false is the default and would prove nothing.
        for (var i = 0; i < properties.Length; i++)
            properties[i].SetValue(saved, properties[i].PropertyType == typeof(bool) ? true : (object)(100 + i));
        // This overrides the 100 + i value so that a negative number, and its sign in the text,
        // are also round-tripped.
        saved.Frame_AXIS_Top = -2;
        var file = Path.GetTempFileName();
        saved.WriteProfile(file);
        var text = File.ReadAllText(file);
        var fromFile = NewCore();
        fromFile.ReadProfile(file);
        File.Delete(file);
        var fromText = NewCore();
        fromText.ReadProfileContent(text);

        // The two flags are written with different spellings: gyroSens as 1 and i2c__pullups as
        // true.
        Assert.Contains("<gyroSens>1</gyroSens>", text);
        Assert.Contains("<i2c__pullups>true</i2c__pullups>", text);
        Assert.Contains("<frameAxisTop>-2</frameAxisTop>", text);
        foreach (var property in properties)
        {
            Assert.True(Equals(property.GetValue(saved), property.GetValue(fromFile)), property.Name);
            Assert.True(Equals(property.GetValue(saved), property.GetValue(fromText)), property.Name);
        }
    }

    [Fact]
    public void FlagsReadOnlyTheirOwnTrueSpelling()
    {
        var core = NewCore();
        core.Gyro_Sens = true;
        core.I2C_Internal_Pullups = true;
        var file = Path.GetTempFileName();
        core.WriteProfile(file);
        var text = File.ReadAllText(file);
        File.Delete(file);

        // Each flag is swapped for a spelling it does not write itself. Both then read as false,
        // so reading matches the exact text rather than parsing it loosely.
        core.ReadProfileContent(text.Replace("<gyroSens>1</gyroSens>", "<gyroSens>true</gyroSens>")
            .Replace("<i2c__pullups>true</i2c__pullups>", "<i2c__pullups>True</i2c__pullups>"));

        Assert.False(core.Gyro_Sens);
        Assert.False(core.I2C_Internal_Pullups);
    }

    [Fact]
    public void ProfileWithAnotherRootThrows()
    {
        Assert.ThrowsAny<Exception>(() => NewCore().ReadProfileContent("<configuration><board-params/></configuration>"));
    }
}
