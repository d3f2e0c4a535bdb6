/*
 * Tests Elm327Comm against a scripted fake adapter on a local TCP port, against a port with
 * nothing listening, and against raw reply strings. Each instance adds a handler to the
 * singleton's ServiceMessageReceived that collects messages into its own list under a lock. The
 * connecting tests put Status, ProtocolNo and the connection back afterwards.
 */
using ES4HV.Droid;
using Xunit;

namespace ES4HV.Tests
{
    [Collection("3 Elm327Comm")]
    public class Elm327CommTests
    {
        readonly Elm327Comm EC = Elm327Comm.GetInstance;
        readonly List<string> messages = new List<string>();

        public Elm327CommTests()
        {
            // xUnit builds a new instance for each test, so every test adds one more handler to
            // the same singleton; each handler feeds only its own list.
            EC.ServiceMessageReceived += (sender, e) => { lock (messages) messages.Add(e.Message); };
        }

        async Task<Elm327Comm.Elm327Status> ConnectOverTcp(int port)
        {
            Elm327Comm.EnableTcpIp = true;
            Elm327Comm.TargetIpAddress = "127.0.0.1";
            Elm327Comm.TargetTcpPort = port.ToString();
            return await EC.ConnectELM327("OBDII");
        }

        [Fact]
        public async Task NonGenuineAdapter_AssumesEveryPid_AndPollsByProtocolRow()
        {
            // The adapter answers ATZ with a version, ATD with '?', every mode 01 request with NO
            // DATA, and anything else with OK. The connect must still succeed and report the
            // adapter as non-genuine.
            using var adapter = new FakeAdapter(command => command switch
            {
                "ATZ" => "ELM327 v1.5",
                "ATD" => "?",
                _ when command.StartsWith("01") => "NO DATA",
                _ => "OK",
            });
            try
            {
                Assert.Equal(Elm327Comm.Elm327Status.CONNECTED, await ConnectOverTcp(adapter.Port));
                Assert.Contains("!!! This ELM327 device is Non-genuine. !!!", messages);
                Assert.Contains("ELM327 device status : Non-genuine", messages);

                // CAN rows ask for several PIDs at once; load every other step, coolant every 79, battery every 31.
                EC.SendOBD2Command(0, MainTask.OpMode.Engine, 100);
                Assert.Equal("010D0C4904055B1", adapter.Last());
                EC.SendOBD2Command(1, MainTask.OpMode.Engine, 100);
                Assert.Equal("010D0C491", adapter.Last());
                EC.SendOBD2Command(1, MainTask.OpMode.VRPM_Srv, 100);
                Assert.Equal("010D491", adapter.Last());

                // K-LINE rows ask for one PID a step.
                EC.ProtocolNo = 16;
                // Protocol 16 polls one PID per step: steps 0, 11, 3, 1 and 2 give 05, 04, 0C, 49
                // and 0D.
                var kline = new[] { 0L, 11, 3, 1, 2 }.Select(step =>
                {
                    EC.SendOBD2Command(step, MainTask.OpMode.Engine, 100);
                    return adapter.Last();
                });
                Assert.Equal(new[] { "01051", "01041", "010C1", "01491", "010D1" }, kline.ToArray());
            }
            finally
            {
                // Runs even when an assert fails, so later tests start from protocol 0 and not
                // connected.
                EC.ProtocolNo = 0;
                EC.Dispose(true);
                Elm327Comm.Status = (int)Elm327Comm.Elm327Status.NOT_CONNECT;
            }
        }

        [Fact]
        public async Task Connect_WithNothingListening_Fails()
        {
            int port = TestSetup.FreePort();
            Assert.Equal(Elm327Comm.Elm327Status.ERROR, await ConnectOverTcp(port));
            // The failure message names the address and port, and the status text becomes
            // ELM327:Error. Status is then put back by hand.
            Assert.Contains(messages, m => m.StartsWith("Failed to connect to [127.0.0.1:" + port + "]"));
            Assert.Equal("ELM327:Error", Elm327Comm.ELM327StatMsg);
            Elm327Comm.Status = (int)Elm327Comm.Elm327Status.NOT_CONNECT;
        }

        [Fact]
        public void ParseOBD2Data_UnitsAndCaps()
        {
            var CD = CarData.GetInstance;
            // 3C is a speed of 60. FFFF is rpm 65535/4 = 16383, capped at 9999. 5A is a load of 90
            // × 100 / 255 = 35 and a coolant of 90 − 40 = 50. 5BFF gives a battery of 100, and
            // 1180 gives a throttle of 500.
            Assert.True(EC.ParseOBD2Data(new[] { "410D3C0CFFFF", "41045A055A5BFF1180" }, ref CD));
            var data = CD.Latest;
            Assert.Equal((60, 9999, 35, 50, 100, 500), (data.Speed, data.Rpm, data.Load, data.Coolant, data.Battery, data.Throttle));

            // 0x1AF8 is 6904, and over 4 that gives 1726.
            Assert.True(EC.ParseOBD2Data(new[] { "410C1AF8" }, ref CD));
            Assert.Equal(1726, CD.Latest.Rpm);
            // Neither string parses, so the call returns false. Initialize then clears the shared
            // CarData.
            Assert.False(EC.ParseOBD2Data(new[] { "NODATA", "41" }, ref CD));
            CD.Initialize();
        }
    }
}
