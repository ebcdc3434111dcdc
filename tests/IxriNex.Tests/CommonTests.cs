using IxriNex.Common;

namespace IxriNex.Tests;

public class CommonTests
{
    /// <summary>
    /// Each instance has its own folder; the tests use instances 96, 97 and 98 so they share no
    /// files.
    /// </summary>
    private static string InstanceFolder(int instance) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxriNex", instance.ToString());

    [Fact]
    public void Settings_SaveThenLoad_KeepsValuesAndHeardList()
    {
        const int instance = 97;
        PrivateFolder.Empty();
        Settings.Initialize(instance);
        // From here the test reloads the file only through the LoadConfig calls it makes itself.
        Settings.StopConfigWatcher();
        string file = Path.Combine(InstanceFolder(instance), "SettingsConfig.json");
        try
        {
            Assert.True(File.Exists(file));
            // Set in the file only, as the program has no setter for it.
            var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file))!;
            json["OptionConnectByIpEnable"] = true;
            File.WriteAllText(file, json.ToJsonString());
            // The reload brings the edited file value into memory.
            Settings.LoadConfig(instance, false);
            Settings.LogMultiplexTrafficFromEMU = true;
            Settings.PreferredRadioSerial = "1234-5678";
            Settings.ValidAntennas = "ANT1,ANT2";
            Settings.AddRadioToHeardList("1234-5678", "Shack", "N0CALL", instance);
            // A second add for the same serial keeps one entry with the first nickname, as
            // asserted below.
            Settings.AddRadioToHeardList("1234-5678", "Other", "X", instance);

            // These changes are not saved, so the reload must bring back the values stored before
            // them.
            Settings.PreferredRadioSerial = "changed";
            Settings.ValidAntennas = "ANT1";
            Settings.LoadConfig(instance, false);

            Assert.Equal("1234-5678", Settings.PreferredRadioSerial);
            Assert.Equal("ANT1,ANT2", Settings.ValidAntennas);
            Assert.True(Settings.OptionConnectByIpEnable);
            Assert.True(Settings.LogMultiplexTrafficFromEMU);
            // Never set here, so it keeps its default of false.
            Assert.False(Settings.TcpMultiplexServerEnable);
            var heard = Assert.Single(Settings.GetRadioHeardList());
            Assert.Equal("Shack", heard.Nickname);
            // An empty plugin list is migrated to the default amplifier-and-tuner entry.
            Assert.True(Settings.GetFirstPluginByCapability(PluginCapabilityType.Tuner)?.HasCapability(PluginCapabilityType.AmplifierAndTuner));
        }
        finally
        {
            Directory.Delete(InstanceFolder(instance), true);
        }
    }

    [Fact]
    public void RadioDiscoveryPacket_Parse_ReadsFieldsAndRejectsOneWord()
    {
        // The nickname keeps the text after the first "=" only, so "a=b" survives whole.
        var packet = RadioDiscoveryPacket.Parse("V1.1.0.0 discover ip=127.0.0.1 port=4992 serial=SN-1 nickname=a=b");

        Assert.Equal("127.0.0.1", packet.IP);
        Assert.Equal(4992, packet.Port);
        Assert.Equal("SN-1", packet.Serial);
        Assert.Equal("a=b", packet.Nickname);
        Assert.Null(packet.Callsign);
        // A port that is not a number gives 0, and a single word gives null.
        Assert.Equal(0, RadioDiscoveryPacket.Parse("V1 port=x").Port);
        Assert.Null(RadioDiscoveryPacket.Parse("garbage"));
    }

    [Fact]
    public void RadioPowerControl_SavesRestoresAndChecksRange()
    {
        var control = new RadioPowerControl();
        control[3] = 50;
        // A negative power is stored as 0. Save returns true only when something changed since the
        // last save.
        control.SetBandPower(4, -5);
        Assert.True(control.Save());
        Assert.False(control.Save());

        var restored = new RadioPowerControl();
        restored.Restore();
        Assert.Equal(50, restored[3]);
        Assert.Equal(0, restored.GetBandPower(4));
        Assert.Throws<ArgumentOutOfRangeException>(() => restored[11]);

        // A stored list of only two values makes band 3 restore to MaxPowerInOperateMode.
        Settings.PowerControlBandValues = "[1,2]";
        restored.Restore();
        Assert.Equal(Settings.MaxPowerInOperateMode, restored[3]);
    }

    [Fact]
    public void WsMessageSerializer_RoundTripsAndReturnsNullForOtherText()
    {
        var json = WsMessageSerializer.Serialize(new WsDeviceCommand { DeviceId = "elecraft.kpa500", Command = "^FC3;" });
        var command = Assert.IsType<WsDeviceCommand>(WsMessageSerializer.Deserialize(json));
        Assert.Equal("^FC3;", command.Command);

        var response = WsMessageSerializer.Serialize(new WsCommandResponse { Command = "LicenseStatus", Data = new WsLicenseInfo { TrialDaysLeft = 7 } });
        Assert.Contains("\"TrialDaysLeft\":7", response);
        Assert.IsType<WsCommandResponse>(WsMessageSerializer.Deserialize(response));

        // Heartbeats, unknown types and truncated JSON all give null rather than throwing.
        Assert.Null(WsMessageSerializer.Deserialize("{\"Type\":\"Heartbeat\"}"));
        Assert.Null(WsMessageSerializer.Deserialize("{\"Type\":\"Nothing\"}"));
        Assert.Null(WsMessageSerializer.Deserialize(json.Substring(0, json.Length / 2)));
    }

    [Fact]
    public void Logger_FiltersByLevelAndModule()
    {
        const int instance = 98;
        // Starting with no folder means the log holds only this test's lines.
        if (Directory.Exists(InstanceFolder(instance)))
            Directory.Delete(InstanceFolder(instance), true);
        Logger.Initialize(instance);
        try
        {
            Logger.LogInfo("Bridge", "info line");
            Logger.LogVerbose("Bridge", "verbose line");
            // The Kpa500Plugin module is off by default, so even its errors are dropped.
            Logger.LogError("Kpa500Plugin", "disabled module");
            Logger.LogError("Bridge", "error line");
            Logger.SetLogLevel(LogLevel.Verbose);
            Logger.LogVerbose("Bridge", "verbose after");

            string log = File.ReadAllText(Logger.GetLogFileFQN());
            Assert.Contains("info line", log);
            Assert.DoesNotContain("verbose line", log);
            Assert.DoesNotContain("disabled module", log);
            Assert.Contains("error line", log);
            Assert.Contains("verbose after", log);
        }
        finally
        {
            // The log level is static, so it is put back for the other tests.
            Logger.SetLogLevel(LogLevel.Info);
            Directory.Delete(InstanceFolder(instance), true);
        }
    }

    /// <summary>
    /// Rotation keeps the newest rotated files by the time in their names; each rotated file keeps
    /// the live log's creation time, older than the files here made afterwards.
    /// </summary>
    [Fact]
    public void Logger_RotationKeepsTheNewestRotatedFiles()
    {
        const int instance = 96;
        string folder = InstanceFolder(instance);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        // The 20000-byte limit and two rotated files make one long line enough to rotate.
        File.WriteAllText(Path.Combine(folder, "LoggerConfig.json"), "{\"MaxLogFileSizeBytes\": 20000, \"MaxRotatedFiles\": 2}");
        Logger.Initialize(instance);
        try
        {
            // Written in reverse, with gaps, so by file time "01" is newest. Keeping "03" shows
            // the names decide.
            foreach (var day in new[] { "03", "02", "01" })
            {
                File.WriteAllText(Path.Combine(folder, $"IxriNex_202001{day}_000000.log"), day);
                Thread.Sleep(20);
            }

            // This line alone reaches the size limit, so the next write rotates.
            Logger.LogInfo("Bridge", new string('x', 20000));
            Logger.LogInfo("Bridge", "after rotation");

            var kept = Directory.GetFiles(folder, "IxriNex_*.log").Select(Path.GetFileName).Order().ToList();
            Assert.Equal(2, kept.Count);
            Assert.Equal("IxriNex_20200103_000000.log", kept[0]);
            // The rotated live log is named after its creation time, later than the 2020 names, so
            // it sorts last.
            Assert.Contains(new string('x', 20000), File.ReadAllText(Path.Combine(folder, kept[1])));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
