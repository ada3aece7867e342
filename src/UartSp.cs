/*
 * Runs a framed packet link over a serial port. The timer finds the device port in the registry,
 * opens it, and polls it. uspSend wraps a 4-byte header (code, checksum, big-endian length), the
 * payload and a 16-bit CRC in escaped bytes between 0xC0 delimiters. Incoming bytes go through
 * doRecv's state machine on the UI thread, and every packet that passes its checks goes to
 * parent.comDataRdy. The receive fields are shared between doRecv and unslip_one_byte and are
 * reset by clean. A failed write closes the port, calls parent.comDisc and restarts polling.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace dvp2_tuner {
  public class UartSp : UserControl {
    private enum proto_s {
      BCSP_SHY = 0,
      BCSP_CURIOUS,
      BCSP_GARRULOUS
    }
    /// <summary>
    /// Tracks whether the previous received byte was the 0xDB escape, so the next byte is decoded
    /// as an escaped value.
    /// </summary>
    private enum rx_esc_s {
      BCSP_ESCSTATE_NOESC = 0,
      BCSP_ESCSTATE_ESC
    }
    /// <summary>
    /// Receive stages in order: wait for a delimiter, the first non-delimiter byte, 4 header bytes,
    /// the payload, then 2 CRC bytes.
    /// </summary>
    private enum rx_s {
      BCSP_W4_PKT_DELIMITER = 0,
      BCSP_W4_PKT_START,
      BCSP_W4_BCSP_HDR,
      BCSP_W4_DATA,
      BCSP_W4_CRC
    }

    /// <summary>
    /// The receive size caps the payload length accepted from a header, and the transmit size is
    /// the encode buffer for one whole frame.
    /// </summary>
    private const int UARTSP_RX_BUFF_SIZE   = 4096;
    private const int UARTSP_TX_BUFF_SIZE   = 4096;
    private const int UARTSP_SHY_TO         = 5;     // 5 ms
    private const int UARTSP_CONF_TO        = 500;   // 500 ms

    private FormMain parent = null;
    /// <summary>
    /// Nibble lookup table used by crc_update, filled in the FormMain constructor.
    /// </summary>
    private ushort[] crc_table = null;
    /// <summary>
    /// Counts timer ticks from 0 to UARTSP_CONF_TO / UARTSP_SHY_TO - 1 (100 ticks) and chooses what
    /// each tick does.
    /// </summary>
    private int counter = 0;
    /// <summary>
    /// Write index into the buffer that unslip currently points at, set back to 0 whenever a field
    /// is finished.
    /// </summary>
    private uint ofs = 0;
    /// <summary>
    /// These hold rx_esc_s and rx_s values as bytes, so every comparison casts the enum.
    /// </summary>
    private byte rx_esc_state = 0;
    private byte rx_state = 0;
    /// <summary>
    /// Receive-side header and CRC bytes, kept between calls because one packet can arrive across
    /// several DataReceived chunks.
    /// </summary>
    private byte[] hdr = null;
    private byte[] crc = null;
    private byte[] rx_buff = null;
    private byte[] tx_buff = null;
    /// <summary>
    /// Points at hdr, rx_buff or crc, depending on which field the decoded bytes are going into.
    /// </summary>
    private byte[] unslip = null;
    /// <summary>
    /// Number of decoded bytes still expected for the current field. While it is non-zero, doRecv
    /// feeds bytes to unslip_one_byte.
    /// </summary>
    private int rx_count = 0;
    /// <summary>
    /// Running CRC over the header and payload bytes received. It starts at 0xffff for each packet.
    /// </summary>
    private ushort message_crc = 0;

    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /*******************************************************************************************/
    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      this.timerSp = new System.Windows.Forms.Timer(this.components);
      this.serialPortSp = new System.IO.Ports.SerialPort(this.components);
      this.SuspendLayout();
      // timerSp
      this.timerSp.Tick += new System.EventHandler(this.timerSp_Tick);
      // serialPortSp
      this.serialPortSp.BaudRate = 115200;
      this.serialPortSp.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPortSp_DataReceived);
      this.serialPortSp.ErrorReceived += new System.IO.Ports.SerialErrorReceivedEventHandler(this.serialPortSp_ErrorReceived);

      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Name = "UartSp";
      this.ResumeLayout(false);
    }

    /// <summary>
    /// Only builds the components. Parent, the tables and the buffers stay null, and the timer is
    /// not started.
    /// </summary>
    public UartSp() {
      InitializeComponent();
    }

    private System.Windows.Forms.Timer timerSp;
    private System.IO.Ports.SerialPort serialPortSp;
    private System.ComponentModel.IContainer components;
    /*******************************************************************************************/

    public UartSp(FormMain p) {
      parent = p;
      // The order matters: components must exist before clean, because clean starts timerSp.
      InitializeComponent();
      crc_table = new ushort[16]{
        0x0000, 0x1081, 0x2102, 0x3183, 0x4204, 0x5285, 0x6306, 0x7387,
        0x8408, 0x9489, 0xA50A, 0xB58B, 0xC60C, 0xD68D, 0xE70E, 0xF78F
      };
      hdr = new byte[4];
      crc = new byte[2];
      rx_buff = new byte[UARTSP_RX_BUFF_SIZE];
      tx_buff = new byte[UARTSP_TX_BUFF_SIZE];
      // Puts the receiver in the wait-for-delimiter state and starts the 5 ms tick that drives
      // port discovery.
      clean();
    }

    public void spClose() {
      timerStop();
      portClose();
    }

    private bool send_blanc() {
      byte[] buf = new byte[] { 0, 0 };
      // Only the first byte of the two-byte array is written, so a single zero byte goes out.
      return spWrite(buf, 1);
    }

    private bool status_req() {
      // A header-only frame with code 0 and length 0. The data loop in uspSend never runs, so
      // passing null is fine.
      return uspSend(null, 0, 0);
    }

    private void timerStart(int interv) {
      // Stopping first means the new interval applies to a fresh run of the timer.
      timerStop();
      timerSp.Interval = interv;
      timerSp.Enabled = true;
    }
    private void timerStop() {
      timerSp.Enabled = false;
    }

  /*******************************************************************************************/
    private void clean() {
      rx_esc_state = (byte)rx_esc_s.BCSP_ESCSTATE_NOESC;
      rx_state = (byte)rx_s.BCSP_W4_PKT_DELIMITER;
      rx_count = 0;
      ofs = 0;
      // Restarting the timer here lets a failed write drop back into discovery and polling.
      timerStart(UARTSP_SHY_TO);
    }

    public void putUInt16(byte[] buf, int idx, ushort v) {
      // Big-endian: 0x1234 is stored as buf[idx]=0x12, buf[idx+1]=0x34. getUInt16 reads it back
      // the same way.
      buf[idx] = (byte)(v >> 8);
      buf[idx + 1] = (byte)(v);
    }

    public ushort getUInt16(byte[] buf, int idx) {
      return (ushort)(buf[idx + 1] | (buf[idx] << 8));
    }

    private bool memcmp(byte[] a, byte[] b, int size) {
      for (int i = 0; i < size; i++) {
        if (a[i] != b[i]) return true;
      }
      return false;
    }

    private void memcpy(byte[] dst, int didx, byte[] src, int sidx, int size) {
      for (int i = 0; i < size; i++) {
        dst[didx + i] = src[sidx + i];
      }
    }

    private void crc_update(ref ushort crc, byte d) {
      ushort t = crc;
      // Two table steps per byte, low nibble first and then high nibble, each shifting the
      // register right by 4.
      t = (ushort)((t >> 4) ^ (crc_table[(t ^ d) & 0xf]));
      t = (ushort)((t >> 4) ^ (crc_table[(t ^ (d >> 4)) & 0xf]));
      crc = t;
    }

    private ushort crc_reverse(ushort crc) {
      ushort i = 0, t = 0;
      for (i = 0; i < 16; i++) {
        t <<= 1;
        t |= (ushort)(crc & 1);
        crc >>= 1;
      }
      return t;
    }

    private int slip_msgdelim(byte[] addr, int offset) {
      // 0xC0 marks the start and end of a frame. The return value is the number of bytes written,
      // so callers can add it to their index.
      addr[offset] = 0xc0;
      return 1;
    }

    public bool uspSend(byte[] data, ushort size, byte code) {
      int i = 0, j = 0;
      // Worst case every byte is escaped: 2 delimiters + 2*(4 + size + 2) must fit in 4096. So
      // size must stay at or below 2041.
      byte[] buff = new byte[UARTSP_TX_BUFF_SIZE];
      // This local shadows the hdr field, so sending never overwrites a header being received.
      byte[] hdr = new byte[4];
      ushort crc16 = 0xffff;


      j += slip_msgdelim(buff, j);
      hdr[0] = code;
      putUInt16(hdr, 2, size);
      // One's complement of the low byte of the sum of the other three bytes. For example, code
      // 0x05 and length 3 give sum 0x08, so hdr[1] = 0xF7. doRecv repeats this check.
      hdr[1] = (byte)~(hdr[0] + hdr[2] + hdr[3]);
      for (i = 0; i < 4; i++) {
        j += slip_one_byte(buff, hdr[i], j);
        // The CRC is taken over the unescaped bytes, so the receiver can compute it after
        // decoding.
        crc_update(ref crc16, hdr[i]);
      }
      for (i = 0; i < size; i++) {
        j += slip_one_byte(buff, data[i], j);
        crc_update(ref crc16, data[i]);
      }
      // The CRC goes high byte first and is escaped like any other byte, but it is not fed into
      // itself.
      j += slip_one_byte(buff, (byte)(crc16 >> 8), j);
      j += slip_one_byte(buff, (byte)(crc16), j);
      j += slip_msgdelim(buff, j);

      return spWrite(buff, j);
    }

    private int slip_one_byte(byte[] addr, byte c, int offset) {
      // 0xC0 becomes DB DC and 0xDB becomes DB DD. Any other byte is copied as is, and the return
      // value is 1 or 2.
      int n = 2;
      switch (c) {
        case 0xc0:
          addr[offset] = 0xdb;
          addr[offset + 1] = 0xdc;
          break;
        case 0xdb:
          addr[offset] = 0xdb;
          addr[offset + 1] = 0xdd;
          break;
        default:
          addr[offset] = c;
          n = 1;
          break;
      }
      return n;
    }

    private void unslip_one_byte(byte b) {
      switch (rx_esc_state) {
        case (byte)rx_esc_s.BCSP_ESCSTATE_NOESC:
          if (b == 0xdb) {
            rx_esc_state = (byte)rx_esc_s.BCSP_ESCSTATE_ESC;
          } else {
            unslip[ofs++] = b;
            // CRC bytes are stored but not added into message_crc, so the received CRC can be
            // compared with it.
            if (rx_state != (byte)rx_s.BCSP_W4_CRC) crc_update(ref message_crc, b);
            // Counts one decoded byte. An escape byte alone does not count, because it decodes to
            // nothing.
            rx_count--;
          }
          break;
        case (byte)rx_esc_s.BCSP_ESCSTATE_ESC:
          switch (b) {
            case 0xdc:	/* Escaped 0xc0 */
              unslip[ofs++] = 0xc0;
              if (rx_state != (byte)rx_s.BCSP_W4_CRC) crc_update(ref message_crc, 0xc0);
              rx_esc_state = (byte)rx_esc_s.BCSP_ESCSTATE_NOESC;
              rx_count--;
              break;
            case 0xdd:	/* Escaped 0xdb */
              unslip[ofs++] = 0xdb;
              if (rx_state != (byte)rx_s.BCSP_W4_CRC) crc_update(ref message_crc, 0xdb);
              rx_esc_state = (byte)rx_esc_s.BCSP_ESCSTATE_NOESC;
              rx_count--;
              break;
            default:
              // Any other byte after 0xDB abandons the packet. Setting rx_count to 0 makes doRecv
              // test this same byte as a possible new header start.
              rx_state = (byte)rx_s.BCSP_W4_PKT_START;
              rx_count = 0;
              break;
          }
          break;
      }
    }

    public bool uspSendRaw(byte[] data, ushort size) {
      return spWrite(data, size);
    }

    /*******************************************************************************************/
    protected Microsoft.Win32.RegistryKey openSubKey(string s) {
      try {
        // Any exception becomes null, like in the other registry and port wrappers, so callers
        // check for null instead of catching.
        return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(s);
      } catch (Exception) {
        return null;
      }
    }
    /*******************************************************************************************/
    protected string[] getSubKeyNames(Microsoft.Win32.RegistryKey key) {
      try {
        return key.GetSubKeyNames();
      } catch (Exception) {
        return null;
      }
    }
    /*******************************************************************************************/
    protected string[] getValueNames(Microsoft.Win32.RegistryKey key) {
      try {
        return key.GetValueNames();
      } catch (Exception) {
        return null;
      }
    }

    protected string getValue(Microsoft.Win32.RegistryKey key, string s) {
      try {
        // A value that is missing gives null. A value that is not a string fails the cast and also
        // ends up as null.
        return (string)key.GetValue(s);
      } catch (Exception) {
        return null;
      }
    }
    /*******************************************************************************************/
    protected string[] getPortNames() {
      try {
        return System.IO.Ports.SerialPort.GetPortNames();
      } catch (Exception) {
        return null;
      }
    }

    protected bool portIsOpen() {
      try {
        return serialPortSp.IsOpen;
      } catch (Exception) {
        return false;
      }
    }
    protected bool portClose() {
      try {
        serialPortSp.Close();
        return true;
      } catch (System.UnauthorizedAccessException) {
        return false;
      } catch {
        return false;
      }
    }

    protected bool portOpen() {
      try {
        serialPortSp.Open();
        return true;
      } catch (Exception) {
        return false;
      }
    }

    protected string comparePortNames(string[] portNames, string friendlyName) {
      foreach (string o in portNames) {
        string inParentheses = "(" + o + ")";
        // The FriendlyName must contain "Silicon Labs" and the port name in parentheses. The first
        // port in portNames that matches is returned.
        if( friendlyName.Contains("Silicon Labs") && friendlyName.Contains(inParentheses)) {
          return o;
        }
      }
      return null;
    }

    protected string devicePort() {
      string[] names = getPortNames();
      Microsoft.Win32.RegistryKey key = openSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB\\Vid_10c4&Pid_ea60\\0001");
      if (key != null) { 
        string name = getValue(key, "FriendlyName");
        name = comparePortNames(names, name);
        if (name != null) {
          key.Close();
          return name;
        }
        key.Close();
      }
      return null;
    }
    
    protected string devicePortAlt() {
      // Looks through the system's serial port map and returns the data of the first value whose
      // name contains the fixed driver text. That data is the port name to open.
      Microsoft.Win32.RegistryKey key = openSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
      if (key == null) {
        return null;
      }
      string[] names = getValueNames(key);
      if (names == null) {
        key.Close();
        return null;
      }
      foreach (string n in names) {
        if (n.Contains("Silabser")) {
          string p = getValue(key, n);
          key.Close();
          return p;
        }
      }
      key.Close();
      return null;
    }

    protected bool spWrite(byte[] buff, int size) {
      try {
        // Any write failure counts as losing the device: the port is closed, the form is told, and
        // the receiver and timer are reset.
        serialPortSp.Write(buff, 0, size);
        return true;
      } catch (Exception) {
        portClose();
        parent.comDisc();
        clean();
        return false;
      }
    }
    /********************************************************************************************/
    private void timerSp_Tick(object sender, EventArgs e) {
      if (portIsOpen()) {
        // While open, the first tick of each cycle sends a status request and the other 99 ticks
        // send a single zero byte.
        if (counter == 0) {
          status_req(); /* SHY SYNC req */
        } else {
          send_blanc(); /* blanc */
        }
      }
      else {
        /* UART is closed */
        if (counter == 0) {
          // While closed, discovery and opening are tried only on the first tick of each cycle.
          string dn = devicePortAlt();
          if (dn != null) {
            /* open device port */
            serialPortSp.PortName = dn;
            portOpen();
            if (portIsOpen())
              status_req(); /* SHY SYNC req */
          }
        }
      }
      counter++;
      // 500 / 5 = 100, so with the 5 ms interval the cycle repeats about every 500 ms.
      if (counter >= UARTSP_CONF_TO / UARTSP_SHY_TO) {
        counter = 0;
      }
    }

    private delegate void serialPortRecvType(byte[] buf);

    private void doRecv(byte[] data) {
      for (int i = 0; i < data.Length; i++) {
        byte k = data[i];
        bool next = false;
        // The loop lets the same byte be handled twice: once to move the state forward, and once
        // as the first byte of the next field.
        while (!next) {
          if (rx_count != 0) {
            // A delimiter inside a field drops the partial packet and waits for the next header.
            if (k == 0xC0) {
              rx_state = (byte)rx_s.BCSP_W4_PKT_START;
              rx_count = 0;
            } else {
              unslip_one_byte(k);
            }
            // The field is not complete yet, so move on to the next input byte. When rx_count
            // reaches 0, fall through to the switch and go to the next stage.
            if (rx_count != 0) break;
          }
          ofs = 0;
          next = true;
          switch (rx_state) {
            case (byte)rx_s.BCSP_W4_PKT_DELIMITER:
              if (k == 0xC0) {
                rx_state = (byte)rx_s.BCSP_W4_PKT_START;
              }
              break;
            case (byte)rx_s.BCSP_W4_PKT_START:
              if (k != 0xC0) {
                rx_state = (byte)rx_s.BCSP_W4_BCSP_HDR;
                rx_count = 4;
                unslip = hdr;
                rx_esc_state = (byte)rx_esc_s.BCSP_ESCSTATE_NOESC;
                message_crc = 0xffff;
                // The byte that ended the delimiters is also header byte 0, so the loop runs again
                // with the same byte and stores it into hdr.
                next = false;
              }
              break;
            case (byte)rx_s.BCSP_W4_BCSP_HDR:
              if ((byte)~(hdr[0] + hdr[2] + hdr[3]) != hdr[1]) {
                rx_state = (byte)rx_s.BCSP_W4_PKT_DELIMITER;
                break;
              }
              // The declared length decides how many payload bytes are expected. A length of 0
              // goes straight to reading the CRC.
              rx_count = getUInt16(hdr, 2);
              if (rx_count > UARTSP_RX_BUFF_SIZE) {
                rx_count = 0;
                rx_state = (byte)rx_s.BCSP_W4_PKT_DELIMITER;
                break;
              }
              if (rx_count > 0) {
                rx_state = (byte)rx_s.BCSP_W4_DATA;
                unslip = rx_buff;
                break;
              }
              goto case (byte)rx_s.BCSP_W4_DATA;
            case (byte)rx_s.BCSP_W4_DATA:
              rx_state = (byte)rx_s.BCSP_W4_CRC;
              unslip = crc;
              rx_count = 2;
              break;
            case (byte)rx_s.BCSP_W4_CRC:
              // Compared high byte first, the same order uspSend writes them.
              if (message_crc != ((crc[0] << 8) + crc[1])) {
                rx_state = (byte)rx_s.BCSP_W4_PKT_DELIMITER;
                break;
              }
              // The length is read again from hdr, because rx_count is 0 at this point.
              parent.comDataRdy(hdr[0], rx_buff, getUInt16(hdr, 2));
              rx_state = (byte)rx_s.BCSP_W4_PKT_DELIMITER;
              break;
          }
        }
      }
    }

    private void serialPortRecv(byte [] buf) {
      doRecv(buf);
    }
    private void serialPortSp_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e) {
      try {
        // This event runs off the UI thread. It reads only the bytes available now and posts them
        // to the form's thread, so doRecv and the timer use the shared receive state from one
        // thread.
        int size = serialPortSp.BytesToRead;
        byte[] buffer = new byte[size];
        serialPortSp.Read(buffer, 0, size);
        parent.BeginInvoke(new serialPortRecvType(serialPortRecv), new object[] { buffer });
      }
      catch (Exception) {
      }
    }

    private void serialPortSp_ErrorReceived(object sender, System.IO.Ports.SerialErrorReceivedEventArgs e) {
    }
  }
}
