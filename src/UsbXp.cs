/*
 * Drives a serial link to a USB device through the SIUSBXP calls, using a BCSP-style framing with
 * SLIP escaping. A 20 ms poll timer opens the first device when one appears and closes the handle
 * when none remain. It also drains the receive queue into doRecv, a byte-at-a-time state machine
 * that unescapes the header, payload and CRC into separate buffers and passes each valid packet to
 * the owning FormMain through comDataRdy. Outgoing packets are built by uspSend, which adds the
 * header checksum, CRC, escaping and delimiters. A one-second timer sends empty status requests
 * while a handle is open.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace dvp2_tuner
{
    public class UsbXp : UserControl
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Timer timerUsbXp;
        private System.Windows.Forms.Timer timerStatus;

        /// <summary>
        /// The value -1 marks "no open device"; opening, closing, sending and reading all test
        /// against this sentinel.
        /// </summary>
        private IntPtr handle;
        private FormMain parent;
        const int UARTSP_RX_BUFF_SIZE = 4096;
        const int UARTSP_TX_BUFF_SIZE = 4096;
        /// <summary>
        /// Interval in milliseconds of the device poll timer, as started by clean().
        /// </summary>
        const int UARTSP_SHY_TO = 20;
        const int UARTSP_CONF_TO = 500;

        /// <summary>
        /// Sixteen-entry table for the CRC, which is updated four bits at a time; it is filled by
        /// the constructor that takes FormMain.
        /// </summary>
        private UInt16[] crc_table;

        /// <summary>
        /// Write position inside whichever buffer unslip currently points to; doRecv resets it to 0
        /// before each state step, so every segment fills its buffer from index 0.
        /// </summary>
        private UInt32 ofs;

        enum proto_s
        {
            BCSP_SHY = 0,
            BCSP_CURIOUS = 1,
            BCSP_GARRULOUS = 2
        };

        enum rx_esc_s
        {
            BCSP_ESCSTATE_NOESC,
            BCSP_ESCSTATE_ESC
        };

        enum rx_s
        {
            BCSP_W4_PKT_DELIMITER,
            BCSP_W4_PKT_START,
            BCSP_W4_BCSP_HDR,
            BCSP_W4_DATA,
            BCSP_W4_CRC
        };

        /// <summary>
        /// Both receive states are kept as bytes and compared against casts of the enum values.
        /// </summary>
        private byte rx_esc_state;
        private byte rx_state;

        private byte[] hdr;
        private byte[] crc;
        /// <summary>
        /// hdr receives the four header bytes, crc the two CRC bytes, and rx_buff the payload;
        /// unslip aliases the one being filled at the moment.
        /// </summary>
        private byte[] rx_buff;
        private byte[] tx_buff;
        private byte[] unslip;
        /// <summary>
        /// Number of decoded bytes still expected for the current segment; while it is nonzero,
        /// doRecv feeds incoming bytes to unslip_one_byte instead of the state switch.
        /// </summary>
        private int rx_count;
        /// <summary>
        /// Running CRC over the received header and payload, seeded with 0xffff at each packet
        /// start to match uspSend.
        /// </summary>
        private UInt16 message_crc;

        protected override void Dispose(bool disposing)
        {
            // Closing the device also stops the status timer, so no status request is written to a
            // released handle.
            if( disposing && handle != (IntPtr)(-1) ) {
                closeHandle();
            }
            if( disposing && ( components != null ) ) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timerUsbXp = new System.Windows.Forms.Timer(this.components);
            this.timerStatus = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // timerUsbXp
            // 
            this.timerUsbXp.Tick += new System.EventHandler(this.timerUsbXp_Tick);
            // 
            // timerStatus
            // 
            this.timerStatus.Tick += new System.EventHandler(this.timerStatus_Tick);
            // 
            // UsbXp
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "UsbXp";
            this.ResumeLayout(false);
        }

        public UsbXp()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Prepares the CRC table and buffers, marks the device as closed and starts polling; the
        /// parameterless constructor does none of this.
        /// </summary>
        public UsbXp(FormMain p)
        {
            InitializeComponent();
            parent = p;

            this.crc_table = new UInt16[] {
                0x0000, 0x1081, 0x2102, 0x3183,
                0x4204, 0x5285, 0x6306, 0x7387,
                0x8408, 0x9489, 0xA50A, 0xB58B,
                0xC60C, 0xD68D, 0xE70E, 0xF78F
            };

            hdr = new byte[4];
            crc = new byte[2];
            rx_buff = new byte[UARTSP_RX_BUFF_SIZE];
            tx_buff = new byte[UARTSP_TX_BUFF_SIZE];

            handle = (IntPtr)(-1);

            // Puts the receiver into "wait for delimiter" and starts the 20 ms poll that opens the
            // device and reads from it.
            clean();
        }

        private void clean()
        {
            this.rx_esc_state = (byte)rx_esc_s.BCSP_ESCSTATE_NOESC;
            this.rx_state = (byte)rx_s.BCSP_W4_PKT_DELIMITER;
            this.rx_count = 0;
            this.ofs = 0;
            timerStart(UARTSP_SHY_TO);
        }

        private bool status_req()
        {
            // A status request is a frame with code 0 and an empty payload; null data is never
            // read because the payload loop runs zero times.
            return uspSend(null, 0, 0);
        }

        private void timerStart(int interv)
        {
            timerStop();
            this.timerUsbXp.Interval = interv;
            timerUsbXp.Enabled = true;
        }

        private void timerStop()
        {
            timerUsbXp.Enabled = false;
        }

        private void timerStatusStart(int interv)
        {
            timerStatusStop();
            this.timerStatus.Interval = interv;
            timerStatus.Enabled = true;
        }

        private void timerStatusStop()
        {
            timerStatus.Enabled = false;
        }


        // Helper methods

        public void putUInt16(byte[] buf, int idx, ushort v)
        {
            // Big-endian: for example 0x1234 becomes buf[idx] = 0x12, buf[idx+1] = 0x34; getUInt16
            // reverses this.
            buf[idx] = (byte)((v) >> 8);
            buf[idx+1] = (byte)(v);
        }

        public UInt16 getUInt16(byte[] buf, int idx)
        {
            return (UInt16)(buf[idx + 1] | (buf[idx] << 8));
        }

        /// <summary>
        /// Returns true when any of the first size bytes differ and false when they all match.
        /// </summary>
        private bool memcmp(byte[] a, byte[] b, int size)
        {
            for( int i=0; i<size; i++ ) {
                if( a[i] != b[i] ) return true;
            }
            return false;
        }

        private void memcpy(byte[] dst, int didx, byte[] src, int sidx, int size)
        {
            for( int i=0; i<size; i++ ) {
                dst[didx+i] = src[sidx+i];
            }
        }

        // BCSP functions
        private void crc_update(ref UInt16 crc, byte d)
        {
            UInt16 newCrc;

            newCrc = crc;
            // Processes the low nibble of d and then the high nibble, each step shifting the CRC
            // right by four bits and XORing in a table entry.
            newCrc = (UInt16)((newCrc >> 4) ^ crc_table[(newCrc ^ d) & 0xf]);
            newCrc = (UInt16)((newCrc >> 4) ^ crc_table[(newCrc ^ (d >> 4)) & 0xf]);
            crc = newCrc;
        }

        /// <summary>
        /// Mirrors the 16 bits, for example 0x0001 becomes 0x8000.
        /// </summary>
        private UInt16 crc_reverse(UInt16 crc)
        {
            UInt16 temp;
            UInt16 i = 0;

            temp = 0;
            for (; i < 16; i++) {
                temp <<= 1;
                temp |= (UInt16)(crc & 1);
                crc >>= 1;
            }
            return temp;
        }

        static int BCSP_MSGDELIM_CHAR = 0xC0;
        /// <summary>
        /// Returns the number of bytes written so callers can add it to their running length.
        /// </summary>
        private int slip_msgdelim(byte[] addr, int offset)
        {
            addr[offset] = (byte)(BCSP_MSGDELIM_CHAR);
            return 1;
        }

        /// <summary>
        /// Builds one frame in a new buffer: delimiter, escaped header, escaped payload, escaped
        /// CRC, delimiter. It then writes the frame in one SI_Write and returns true only on
        /// SI_SUCCESS.
        /// </summary>
        public bool uspSend(byte[] data, UInt16 size, byte code)
        {
            int i;
            int length = 0;
            byte[] buf = new byte[UARTSP_TX_BUFF_SIZE];
            byte[] header = new byte[4];
            UInt16 message_crc = 0xFFFF;
            UInt32 txCount = 0;

            length += slip_msgdelim(buf, length);

            header[0] = code;
            this.putUInt16(header, 2, size);
            // Header checksum is the low byte of the complement of the sum of the other three
            // bytes; with code 0 and size 0 the sum is 0 and the byte is 0xFF. doRecv recomputes
            // the same value.
            header[1] = (byte)(~(header[0] + header[2] + header[3]));

            // insert the header into the message for CRC calculation
            for (i = 0; i < 4; ++i ) {
                length += slip_one_byte(buf, header[i], length);
                crc_update(ref message_crc, header[i]);
            }

            // insert the message data into the message for CRC calculation
            for (i = 0; i < size; ++i ) {
                length += slip_one_byte(buf, data[i], length );
                crc_update(ref message_crc, data[i]);
            }

            // The CRC covers header and payload, is sent high byte first and is escaped like data;
            // the receiver compares it in the same order.
            length += slip_one_byte(buf, (byte)(message_crc >> 8), length);
            length += slip_one_byte(buf, (byte)(message_crc), length);

            length += slip_msgdelim(buf, length);

            try {
                i = SIUSBXP.SI_Write(handle, buf, (uint)length, ref txCount, IntPtr.Zero);
            }
            catch (Exception) {
                // An exception from the native call is treated like an I/O failure, so the method
                // reports false instead of throwing.
                i = SIUSBXP.SI_DEVICE_IO_FAILED;
            }

            if (i == SIUSBXP.SI_SUCCESS)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Writes the bytes exactly as given, with no header, CRC, escaping or delimiters.
        /// </summary>
        public bool uspSendRaw(byte[] data, UInt16 size)
        {
            int status;
            UInt32 txCount = 0;

            try {
                status = SIUSBXP.SI_Write(handle, data, size, ref txCount, IntPtr.Zero);
            }
            catch (Exception){
                status = SIUSBXP.SI_DEVICE_IO_FAILED;
            }

            if (status == SIUSBXP.SI_SUCCESS)
                return true;
            else
                return false;

        }

        const int BCSP_DATA81_CHAR    = 0xdb;
        const int BCSP_DATA81_DC1_CHAR = 0xdc;
        const int BCSP_DATA81_DB1_CHAR = 0xdd;
        /// <summary>
        /// 0xC0 becomes 0xDB 0xDC, 0xDB becomes 0xDB 0xDD, and every other byte is copied; the
        /// return value (1 or 2) is the number of bytes written.
        /// </summary>
        private int slip_one_byte(byte[] addr, byte c, int offset)
        {
            int ret = 2;
            switch( c ) {
            case 0xC0:
                addr[offset] = BCSP_DATA81_CHAR;
                addr[offset + 1] = BCSP_DATA81_DC1_CHAR;
                break;
            case BCSP_DATA81_CHAR:
                addr[offset] = BCSP_DATA81_CHAR;
                addr[offset + 1] = BCSP_DATA81_DB1_CHAR;
                break;
            default:
                addr[offset] = c;
                ret = 1;
                break;
            }

            return ret;
        }

        /// <summary>
        /// Decodes one received byte into unslip at ofs, lowering rx_count once per decoded byte. A
        /// 0xDB is held as an escape state, and the following byte decides which value is stored.
        /// </summary>
        private void unslip_one_byte(byte b)
        {
            switch( this.rx_esc_state ) {
            case (byte)rx_esc_s.BCSP_ESCSTATE_NOESC:

                switch (b) {
                case BCSP_DATA81_CHAR:
                    this.rx_esc_state = (byte)rx_esc_s.BCSP_ESCSTATE_ESC;
                    break;
                default:
                    this.unslip[this.ofs++] = b;

                    // The received CRC bytes are stored but left out of the running CRC, which
                    // therefore covers only header and payload.
                    if (this.rx_state != (byte)rx_s.BCSP_W4_CRC) {
                        crc_update(ref message_crc, b);
                    }
                    this.rx_count--;
                    break;
                }
                break;

            case (byte)rx_esc_s.BCSP_ESCSTATE_ESC:

                switch( b ) {
                // Escape code and packet delimiter
                case BCSP_DATA81_DC1_CHAR:
                    this.unslip[this.ofs++] = (byte)BCSP_MSGDELIM_CHAR;

                    if (this.rx_state != (byte)rx_s.BCSP_W4_CRC) {
                        crc_update(ref message_crc, (byte)BCSP_MSGDELIM_CHAR);
                    }

                    this.rx_esc_state = (byte)rx_esc_s.BCSP_ESCSTATE_NOESC;
                    this.rx_count--;
                    break;

                // Escape code and escape code
                case BCSP_DATA81_DB1_CHAR:
                    this.unslip[this.ofs++] = BCSP_DATA81_CHAR;

                    if (this.rx_state != (byte)rx_s.BCSP_W4_CRC) {
                        crc_update(ref message_crc, BCSP_DATA81_CHAR);
                    }

                    this.rx_esc_state = (byte)rx_esc_s.BCSP_ESCSTATE_NOESC;
                    this.rx_count--;
                    break;

                // Any other byte after 0xDB drops the packet: rx_count 0 hands control back to
                // doRecv's switch, which waits for the next packet start.
                default:
		            /* 
		             * Nothing we like : discard all, and hope that the 
		             * higher levels will retransmit 
		             */
                    this.rx_state = (byte)rx_s.BCSP_W4_PKT_START;
                    this.rx_count = 0;
                    break;
                }
                break;
            }
        }

        /// <summary>
        /// Runs every received byte through the receiver. While a segment is incomplete, bytes go
        /// to unslip_one_byte. Once rx_count reaches 0, the same byte also drives the state switch,
        /// which validates the completed segment and sets up the next one.
        /// </summary>
        private void doRecv(byte[] data)
        {
            for (int i=0; i<data.Length; i++) {
                byte c = data[i];
                bool rerun = true;

                while (rerun) {
                    rerun = false;

                    if (this.rx_count != 0) {

                        // A raw 0xC0 inside a segment aborts the packet; the switch below then
                        // sees the delimiter in the packet-start state and keeps waiting.
                        if (c == BCSP_MSGDELIM_CHAR ) {
                            this.rx_state = (byte)rx_s.BCSP_W4_PKT_START;
                            this.rx_count = 0;
                        }
                        else {
                            unslip_one_byte(c);
                        }

                        if (this.rx_count != 0) {
                            // Leaves the rerun loop and moves on to the next input byte while the
                            // segment still needs more bytes.
                            break;
                        }
                    }

                    this.ofs = 0;

                    switch (this.rx_state) {

                    // Wait for the next packet to start, by looking for a SLIP delimiter
                    case (byte)rx_s.BCSP_W4_PKT_DELIMITER:
                        // Discard data until first delimiter is found
                        if (c == BCSP_MSGDELIM_CHAR)
                            this.rx_state = (byte)rx_s.BCSP_W4_PKT_START;
                        break;

                    // Found a packet delimiter, process the following byte
                    case (byte)rx_s.BCSP_W4_PKT_START:
                        if (c == BCSP_MSGDELIM_CHAR) {
                            // End of packet, probably a redundant one   
                            this.rx_state = (byte)rx_s.BCSP_W4_PKT_START;
                            this.rx_count = 0;
                        }
                        else {
                            // Start new packet here, this byte is the first header byte
                            this.rx_state = (byte)rx_s.BCSP_W4_BCSP_HDR;
                            this.rx_count = 4;
                            this.unslip = hdr;
                            this.rx_esc_state = (byte)rx_esc_s.BCSP_ESCSTATE_NOESC;
                            this.message_crc = 0xffff;
                            // The byte that started the packet is its first header byte, so the
                            // loop runs again to decode it through unslip_one_byte with rx_count
                            // now 4.
                            rerun = true;
                        }
                        break;

                    // We've got a complete header.
                    case (byte)rx_s.BCSP_W4_BCSP_HDR:

                        // A header whose checksum fails is dropped without reading its length, and
                        // the receiver resyncs on the next delimiter.
                        if ((byte)(~(hdr[0] + hdr[2] + hdr[3])) != hdr[1]) {
                            this.rx_state = (byte)rx_s.BCSP_W4_PKT_DELIMITER;
                            break;
                        }

                        /* Extract packet length and check buffer space */
                        this.rx_count = getUInt16(hdr, 2);

                        // Lengths up to the 4096-byte receive buffer are accepted; longer ones
                        // drop the packet.
                        if (this.rx_count > UARTSP_RX_BUFF_SIZE) {
                            this.rx_count = 0;
                            this.rx_state = (byte)rx_s.BCSP_W4_PKT_DELIMITER;
                            break;
                        }

                        /* If the packet has a payload, go get it */
                        if (this.rx_count > 0) {
                            this.rx_state = (byte)rx_s.BCSP_W4_DATA;
                            this.unslip = this.rx_buff;
                        }
                        else {
                            /* No payload, go straight to the CRC */
                            this.rx_state = (byte)rx_s.BCSP_W4_CRC;
                            // An empty payload goes straight to reading the two CRC bytes.
                            this.unslip = crc;
                            this.rx_count = 2;
                        }
                        break;

                    case (byte)rx_s.BCSP_W4_DATA:
                        /* Set up to process the CRC now we've got the packet */
                        this.rx_state = (byte)rx_s.BCSP_W4_CRC;
                        this.unslip = crc;
                        this.rx_count = 2;
                        break;

                    // CRC length, process the rest of the packet
                    case (byte)rx_s.BCSP_W4_CRC:

                        // The two received CRC bytes are read high byte first, matching how
                        // uspSend appends them.
                        if (this.message_crc != ((this.crc[0] << 8) + this.crc[1])) {
                            // CRC error

                            this.rx_state = (byte)rx_s.BCSP_W4_PKT_DELIMITER;
                            break;
                        }

                        // Passes the header code byte, the payload buffer and the length from the
                        // header to the form; rx_buff is reused by the next packet.
                        parent.comDataRdy(hdr[0], rx_buff, getUInt16(hdr, 2));

                        // After a packet, the receiver waits for its closing delimiter, which then
                        // moves the state to packet start.
                        this.rx_state = (byte)rx_s.BCSP_W4_PKT_DELIMITER;
                        break;
                    }
                }
            }
        }

        void closeHandle()
        {
            SIUSBXP.SI_Close(handle);
            // Resetting the sentinel lets the next poll reopen the device when it is present
            // again.
            handle = (IntPtr)(-1);
            timerStatusStop();
        }

        /// <summary>
        /// Each poll counts devices, opens port 0 if a device exists and nothing is open, and
        /// closes the handle when the count is zero. It then reads until the receive queue reports
        /// no bytes. Exceptions are swallowed so the timer keeps running.
        /// </summary>
        private void timerUsbXp_Tick(object sender, EventArgs e)
        {
            uint dev, openPort, numBytes;
            uint numBytesReadSoFar;
            int status;
            UInt32 pipeStatus = 0;
            dev = 0;
            openPort = 0;
            numBytes = 0;
            numBytesReadSoFar = 0;

            try {
                SIUSBXP.SI_GetNumDevices(ref dev);
                if( dev > 0 ) {
                    if( handle == (IntPtr)(-1) ) {
                        status = SIUSBXP.SI_Open(openPort, ref handle);
                        if( status == SIUSBXP.SI_SUCCESS ) {
                            SIUSBXP.SI_FlushBuffers(handle, 1, 1);
                            // After a successful open, the buffers are flushed and the rate set to
                            // 115200 before status polling begins. An immediate status request is
                            // sent without waiting for the first one-second tick.
                            status = SIUSBXP.SI_SetBaudRate(handle, 115200);

                            timerStatusStart(1000);
                            status_req();
                        }
                    }
                } else if( dev == 0 ) {
                    if( handle != (IntPtr)(-1) ) {
                        closeHandle();
                    }
                }

                if (handle != (IntPtr)(-1)) {
                    // Keeps reading as long as the queue reports bytes, so one tick can deliver
                    // several chunks to doRecv.
                    do {
                        status = SIUSBXP.SI_CheckRXQueue(handle, ref numBytes, ref pipeStatus);
                        if (numBytes > 0) {
                            byte[] readBuffer = new byte[numBytes];

                            status = SIUSBXP.SI_Read(handle, readBuffer, numBytes, ref numBytesReadSoFar, IntPtr.Zero);
                            if (status == SIUSBXP.SI_SUCCESS) {
                                doRecv(readBuffer);                          
                            }
                        }
                    } while (numBytes > 0);
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Sends an empty status frame each second while a device is open; closeHandle stops this
        /// timer.
        /// </summary>
        private void timerStatus_Tick(object sender, EventArgs e)
        {
            status_req();
        }
    }
}
