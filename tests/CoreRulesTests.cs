/*
 * Checks the core rules: Config writes its settings to a key=value file and reads them back, and
 * ServiceStateInfo is written as a '~'-separated record and parsed again. It also checks that the
 * signal and uptime properties are derived from the fields set on a state. The Config tests use a
 * fresh temp folder, so the machine's saved settings are never touched.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using ConnectionManagerCore;
using ConnectionManagerCore.ServiceState;
using Xunit;

namespace ConnectionManagerTests
{
    public class CoreRulesTests
    {
        /// <summary>
        /// Both the data folder and the config file point into the given folder, so Save and Load
        /// stay inside it.
        /// </summary>
        static Config NewConfig(string folder)
        {
            return new Config { AppDataFolder = folder, CfgFile = Path.Combine(folder, "service.cfg") };
        }

        [Fact]
        public void ConfigSaveLoadRoundTripAndNcm2Widening()
        {
            string folder = TestUtil.NewFolder();
            Config saved = NewConfig(folder);
            saved.PortAlias = "COM9";
            saved.Baudrate = 9600;
            saved.StopBits = StopBits.Two;
            saved.Parity = Parity.Even;
            // The APN and the password both contain '=' signs, so the round trip shows that values
            // holding the key/value separator come back whole.
            saved.APN = "apn=test";
            saved.Password = "pass=word=";
            saved.AutoConnect = false;
            saved.UseAutoApn = false;
            saved.Save();

            Config loaded = NewConfig(folder);
            loaded.Load();
            Assert.Equal(("COM9", 9600, StopBits.Two, Parity.Even, "apn=test", "pass=word=", false, false),
                (loaded.PortAlias, loaded.Baudrate, loaded.StopBits, loaded.Parity, loaded.APN, loaded.Password, loaded.AutoConnect, loaded.UseAutoApn));
            // The adapter was never set on the saved Config, yet Load yields the full ncm2 adapter
            // name.
            Assert.Equal("IMC Network (ncm2)", loaded.NetworkAdapter);

            // The file is overwritten with a single AdapterFeature line: the short name ncm2 is
            // widened to the full adapter name, while another name such as lo is kept as written.
            File.WriteAllText(saved.CfgFile, "AdapterFeature=ncm2\n");
            loaded.Load();
            Assert.Equal("IMC Network (ncm2)", loaded.NetworkAdapter);
            File.WriteAllText(saved.CfgFile, "AdapterFeature=lo\n");
            loaded.Load();
            Assert.Equal("lo", loaded.NetworkAdapter);
        }

        [Fact]
        public void StateRecordRoundTrips()
        {
            var state = new ServiceStateInfo { CsqRaw = 17, SimStatus = SimStatus.PinRequired, CarrierName = "Net", SelectedApn = "apn",
                ModemInfo = "M 1", IPAddress = "10.0.0.1", ModemPortState = ModemPortState.Opened, ModemState = ModemState.Detected,
                IMEI = "1234", Message = "text", ConnectionState = ConnectionState.Started };
            string record = state.ToString();
            // The record opens with a fixed tag and the format version, 2, as its first two '~'
            // fields.
            Assert.StartsWith("RALRAREX~2~", record);

            Assert.True(ServiceStateInfo.TryParse(record, out ServiceStateInfo parsed));
            Assert.Equal(record, parsed.ToString());
            Assert.Equal(ConnectionState.Started, parsed.ConnectionState);
            Assert.Equal(SimStatus.PinRequired, parsed.SimStatus);
            Assert.Equal("text", parsed.Message);

            // Version 1 is the same record without the IMEI pair.
            var fields = record.Split('~').ToList();
            // In a version 2 record, indices 21 and 22 hold the IMEI pair; removing them and
            // setting the version to 1 gives the older field count.
            fields[1] = "1";
            fields.RemoveRange(21, 2);
            parsed = ServiceStateInfo.Parse(string.Join("~", fields));
            // The other fields still parse, and the absent IMEI reads as an empty string.
            Assert.Equal(("10.0.0.1", ConnectionState.Started, "", "text"), (parsed.IPAddress, parsed.ConnectionState, parsed.IMEI, parsed.Message));
        }

        [Fact]
        public void MalformedRecordsAreRefused()
        {
            string[] fields = new ServiceStateInfo().ToString().Split('~');
            Func<string[], string> join = f => string.Join("~", f);

            Assert.Throws<FormatException>(() => ServiceStateInfo.Parse("RALRAREX"));
            // Substring(8) drops the eight-character tag, so only the tag differs from a valid
            // record.
            Assert.Throws<FormatException>(() => ServiceStateInfo.Parse("XALRAREX" + join(fields).Substring(8)));
            fields[1] = "3";
            Assert.Throws<FormatException>(() => ServiceStateInfo.Parse(join(fields)));
            // Version 1 with the version 2 field count is refused, so the count must match the
            // stated version exactly.
            fields[1] = "1";
            Assert.Throws<FormatException>(() => ServiceStateInfo.Parse(join(fields)));
            fields[1] = "2";
            Assert.Throws<FormatException>(() => ServiceStateInfo.Parse(join(fields) + "~extra"));

            // On null input, TryParse returns false and leaves the out value null instead of
            // throwing.
            Assert.False(ServiceStateInfo.TryParse(null, out ServiceStateInfo state));
            Assert.Null(state);
        }

        /// <summary>
        /// Raw 0 gives -113 dBm and 0 %, and raw 31 gives -51 dBm and 100 %, which is 2 dBm per
        /// step. Raw 99 comes back as 99 with 0 %, while 32 and -1 are out of range and give
        /// int.MinValue dBm.
        /// </summary>
        [Theory]
        [InlineData(0, -113.0, 0)]
        [InlineData(31, -51.0, 100)]
        [InlineData(99, 99.0, 0)]
        [InlineData(32, int.MinValue, 0)]
        [InlineData(-1, int.MinValue, 0)]
        public void CsqScales(int csq, double dBm, int percents)
        {
            var state = new ServiceStateInfo { CsqRaw = csq };
            Assert.Equal(dBm, state.CsqdBm);
            Assert.Equal(percents, state.CsqPercents);
        }

        [Fact]
        public void UptimeRunsOnlyWhileStarted()
        {
            var state = new ServiceStateInfo { ConnectionState = ConnectionState.SettingUp };
            Assert.Equal(TimeSpan.Zero, state.Uptime);
            state.ConnectionState = ConnectionState.Started;
            Thread.Sleep(50);
            // Setting Started a second time must not restart the clock, or the 50 ms slept before
            // it would be lost from the uptime.
            state.ConnectionState = ConnectionState.Started;
            Assert.True(state.Uptime >= TimeSpan.FromMilliseconds(50));
            // Leaving Started sets the uptime back to zero rather than freezing it.
            state.ConnectionState = ConnectionState.StartFailed;
            Assert.Equal(TimeSpan.Zero, state.Uptime);
        }
    }
}
