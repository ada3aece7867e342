using System;
using Xunit;

namespace dvp2_tuner.Tests
{
    /// <summary>The USBXpress link, with SIUSBXP_PORT at a cable whose far end the test holds.</summary>
    public class UsbXpTests : IDisposable
    {
        readonly Board board = new Board("usb");
        readonly FormMain form;

        public UsbXpTests()
        {
            Board.Attach(board.Port, null);
            form = Ui.Show();
        }

        public void Dispose()
        {
            // The link closes its handle once it sees the board gone.
            board.Dispose();
            Ui.Pump(100);
            form.Close();
        }

        [Fact]
        public void Link_comes_up_and_a_sent_frame_comes_back()
        {
            // The board echoes the program's own frame. Listing it proves decoding, and it also
            // sets the status to Connected.
            board.Write(Ui.SendFrame(form, board));
            Assert.True(Ui.Until(() => Array.IndexOf(Ui.Rx(form), "05: 01 C0 DB") >= 0));
            Assert.Equal("Connected", Ui.Status(form));
        }

        [Fact]
        public void Raw_writes_the_bytes_unchanged()
        {
            Assert.True(Ui.Until(board.HasStatus));
            // The empty code is accepted because raw mode skips its parse. The board must see C0
            // and DB as typed, rather than the DB DC DB DD a framed send produces.
            Ui.Send(form, "", "01 C0 DB 02", true);
            Assert.True(Ui.Until(() => Board.IndexOf(board.Got(), new byte[] { 0x01, 0xC0, 0xDB, 0x02 }) >= 0));
        }

        [Fact]
        public void Unplugging_closes_the_link_and_plugging_back_reopens_it()
        {
            Assert.True(Ui.Until(board.HasStatus));
            board.Unplug();
            // Pumping lets the link notice the board is gone before it is plugged back in.
            Ui.Pump(100);
            board.Clear();
            board.Plug();
            Assert.True(Ui.Until(board.HasStatus));
        }

        [Fact]
        public void Decoder_drops_bad_frames_and_keeps_the_next_good_one()
        {
            DecoderCases.Check(form, Ui.SendFrame(form, board), board.Write);
        }
    }
}
