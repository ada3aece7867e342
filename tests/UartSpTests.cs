using System;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using Xunit;

namespace dvp2_tuner.Tests
{
    /// <summary>
    /// The UART link, with the SERIALCOMM value at a cable whose far end the test holds. Mono never
    /// raises DataReceived, so Feed raises it as Windows would.
    /// </summary>
    public class UartSpTests : IDisposable
    {
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        readonly Board board = new Board("uart");
        readonly FormMain form;
        readonly SerialPort port;

        public UartSpTests()
        {
            // With SIUSBXP_PORT unset, SI_GetNumDevices reports no device, so only the UART link
            // can reach the board.
            Board.Attach(null, board.Port);
            form = Ui.Show();
            object uartSp = typeof(FormMain).GetField("uartSp", Hidden).GetValue(form);
            port = (SerialPort)typeof(UartSp).GetField("serialPortSp", Hidden).GetValue(uartSp);
        }

        public void Dispose()
        {
            form.Close();
            board.Dispose();
            // This deletes the registry value and clears the variable, so the next test starts
            // with no board attached.
            Board.Attach(null, null);
        }

        void Feed(byte[] bytes)
        {
            board.Write(bytes);
            // Waiting until the whole write is buffered means one raised event sees every byte of
            // it. In the split-frame case, each half gets its own event.
            Assert.True(Ui.Until(() => port.BytesToRead >= bytes.Length));
            object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), Hidden, null, new object[] { SerialData.Chars }, null);
            typeof(SerialPort).GetMethod("OnDataReceived", Hidden, null, new[] { typeof(SerialDataReceivedEventArgs) }, null).Invoke(port, new[] { args });
        }

        [Fact]
        public void Port_is_found_and_frames_go_both_ways()
        {
            Assert.True(Ui.Until(() => board.HasStatus() && board.Got().Count(b => b == 0) > 20));
            // The frame the program itself sent is fed back unchanged, so a working decoder lists
            // it as "05: 01 C0 DB".
            Feed(Ui.SendFrame(form, board));
            Assert.True(Ui.Until(() => Array.IndexOf(Ui.Rx(form), "05: 01 C0 DB") >= 0));
        }

        [Fact]
        public void Unplugging_disconnects_and_plugging_back_reopens_the_port()
        {
            Assert.True(Ui.Until(board.HasStatus));
            board.Unplug();
            Assert.True(Ui.Until(() => Ui.Status(form) == "Disconnected"));
            board.Clear();
            board.Plug();
            Assert.True(Ui.Until(board.HasStatus));
        }

        [Fact]
        public void Closing_the_window_closes_the_port()
        {
            Assert.True(Ui.Until(board.HasStatus));
            form.Close();
            Ui.Pump(600);
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void Decoder_drops_bad_frames_and_keeps_the_next_good_one()
        {
            DecoderCases.Check(form, Ui.SendFrame(form, board), Feed);
        }
    }
}
