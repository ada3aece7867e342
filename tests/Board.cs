using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dvp2_tuner.Tests
{
    /// <summary>
    /// A board on a socat cable: the program opens Port, the test reads and writes the far end.
    /// </summary>
    sealed class Board : IDisposable
    {
        public readonly string Port;
        readonly string end;
        readonly List<byte> received = new List<byte>();
        Process socat;
        FileStream output;

        public Board(string name)
        {
            Port = "/tmp/dvp2_tuner-test-" + name;
            end = Port + "-board";
            Plug();
        }

        public void Plug()
        {
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + end) { UseShellExecute = false });
            Assert.True(Ui.Until(() => File.Exists(Port) && File.Exists(end)));
            FileStream input = new FileStream(end, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(end, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            new Thread(() => {
                byte[] buf = new byte[256];
                int n;
                try {
                    while( ( n = input.Read(buf, 0, buf.Length) ) > 0 ) {
                        lock (received) received.AddRange(buf.Take(n));
                    }
                }
                catch (IOException) {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Ends socat as a pulled plug would: its links disappear.</summary>
        public void Unplug()
        {
            Process.Start("kill", socat.Id.ToString()).WaitForExit();
            socat.WaitForExit();
            Assert.True(Ui.Until(() => !File.Exists(Port)));
        }

        public void Dispose()
        {
            if( !socat.HasExited ) Unplug();
        }

        public void Write(byte[] bytes)
        {
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }

        public byte[] Got()
        {
            lock (received) return received.ToArray();
        }

        public void Clear()
        {
            lock (received) received.Clear();
        }

        /// <summary>A status request: code 0, check byte FF, length 0.</summary>
        public bool HasStatus()
        {
            return IndexOf(Got(), new byte[] { 0xC0, 0x00, 0xFF, 0x00, 0x00 }) >= 0;
        }

        /// <summary>The first whole frame with this code that reached the board, delimiters included.</summary>
        public byte[] Frame(byte code)
        {
            byte[] got = Got();
            int start = IndexOf(got, new byte[] { 0xC0, code });
            int stop = start < 0 ? -1 : Array.IndexOf(got, (byte)0xC0, start + 1);
            return stop < 0 ? null : got.Skip(start).Take(stop - start + 1).ToArray();
        }

        public static int IndexOf(byte[] data, byte[] seq)
        {
            for( int i=0; i + seq.Length <= data.Length; i++ ) {
                if( data.Skip(i).Take(seq.Length).SequenceEqual(seq) ) return i;
            }
            return -1;
        }

        /// <summary>
        /// Where the links look for the board: SIUSBXP_PORT for the USBXpress stand-in, and the
        /// SERIALCOMM value that Windows' CP210x driver writes for the UART. null means none.
        /// </summary>
        public static void Attach(string usbPort, string uartPort)
        {
            Environment.SetEnvironmentVariable("SIUSBXP_PORT", usbPort);
            RegistryKey key = Registry.LocalMachine.CreateSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
            if( uartPort != null ) key.SetValue("\\Device\\Silabser0", uartPort);
            else key.DeleteValue("\\Device\\Silabser0", false);
            key.Close();
        }
    }

    /// <summary>Drives FormMain as a person would, pumping its message loop while waiting.</summary>
    static class Ui
    {
        public static bool Until(Func<bool> done, int ms = 3000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while( !done() ) {
                if( watch.ElapsedMilliseconds > ms ) return false;
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return true;
        }

        public static void Pump(int ms)
        {
            Until(() => false, ms);
        }

        public static FormMain Show()
        {
            FormMain form = new FormMain();
            form.Show();
            return form;
        }

        public static T Get<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        public static void Send(Form form, string code, string data, bool raw = false)
        {
            Get<TextBox>(form, "textBoxCode").Text = code;
            Get<TextBox>(form, "textBoxData").Text = data;
            Get<CheckBox>(form, "checkBoxRaw").Checked = raw;
            Get<Button>(form, "buttonSend").PerformClick();
        }

        /// <summary>Sends code 05 with 01 C0 DB once the link is up; returns it as it reached the board.</summary>
        public static byte[] SendFrame(FormMain form, Board board)
        {
            Assert.True(Until(board.HasStatus));
            Send(form, "05", "01 C0 DB");
            Assert.True(Until(() => board.Frame(0x05) != null));
            return board.Frame(0x05);
        }

        public static string[] Rx(Form form)
        {
            return Get<ListBox>(form, "listBoxRx").Items.Cast<string>().ToArray();
        }

        public static string Status(Form form)
        {
            return Get<Label>(form, "labelStatus").Text;
        }
    }
}
