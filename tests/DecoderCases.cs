using System;
using System.Linq;
using Xunit;

namespace dvp2_tuner.Tests
{
    /// <summary>
    /// The decoder's rules, fed from the board's end. Both links' tests run them, each through its
    /// own decoder. good is a frame that the program itself sent: C0 05 F7 00 03 01 DB DC DB DD,
    /// the CRC, C0.
    /// </summary>
    static class DecoderCases
    {
        public static void Check(FormMain form, byte[] good, Action<byte[]> feed)
        {
            byte[] wrongCrc = (byte[])good.Clone();
            wrongCrc[5] ^= 0x02;
            byte[] wrongCheck = (byte[])good.Clone();
            wrongCheck[2] ^= 0x01;
            byte[] overLength = { 0xC0, 0x05, unchecked((byte)~(0x05 + 0x10 + 0x01)), 0x10, 0x01, 0x01, 0x02, 0xC0 };
            byte[] badEscape = (byte[])good.Clone();
            badEscape[7] = 0x01;

            foreach( byte[] bad in new[] { wrongCrc, wrongCheck, overLength, badEscape } ) {
                ListedOnce(form, () => feed(bad.Concat(good).ToArray()));
            }
            ListedOnce(form, () => {
                feed(good.Take(6).ToArray());
                Ui.Pump(100);
                feed(good.Skip(6).ToArray());
            });
        }

        static void ListedOnce(FormMain form, Action act)
        {
            int before = Ui.Rx(form).Length;
            act();
            Assert.True(Ui.Until(() => Ui.Rx(form).Length > before));
            Ui.Pump(100);
            Assert.Equal(new[] { "05: 01 C0 DB" }, Ui.Rx(form).Skip(before));
        }
    }
}
