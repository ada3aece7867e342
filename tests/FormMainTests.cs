/*
 * Checks that the send row rejects an empty code and a non-hex data word, names the failing field
 * in the status line, and writes nothing to the board.
 */
using Xunit;

namespace dvp2_tuner.Tests
{
    public class FormMainTests
    {
        [Fact]
        public void Send_row_refuses_a_bad_code_or_data_byte_and_names_the_field()
        {
            using( Board board = new Board("form") ) {
                Board.Attach(board.Port, null);
                FormMain form = Ui.Show();
                try {
                    Assert.True(Ui.Until(board.HasStatus));
                    // Waiting for the status request first ensures the link is open, so an empty
                    // board afterwards shows that the refused sends wrote nothing.
                    board.Clear();
                    Ui.Send(form, "", "01");
                    Assert.StartsWith("Code", Ui.Status(form));
                    Ui.Send(form, "05", "01 0G");
                    Assert.StartsWith("Data", Ui.Status(form));
                    Ui.Pump(100);
                    Assert.Empty(board.Got());
                }
                finally {
                    // The board is unplugged and the loop pumped before the form closes, the same
                    // order the USB tests' Dispose uses.
                    board.Unplug();
                    Ui.Pump(100);
                    form.Close();
                }
            }
        }
    }
}
