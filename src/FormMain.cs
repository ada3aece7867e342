/*
 * Builds the window, creates the USB and UART links with the form passed in, and registers both in
 * the form's component container. The links report back through comDataRdy, which copies and lists
 * each frame, and comDisc, which resets the status line. The Send button parses the hex fields,
 * then tries the USB link first and falls back to the UART link only when that send returns false.
 * Closing the window explicitly closes only the UART port.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace dvp2_tuner
{
    /// <summary>
    /// Main window. It owns the two links to the board, lists the frames they receive and sends
    /// frames from its send row through whichever link is up.
    /// </summary>
    public class FormMain : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListBox listBoxRx;
        private System.Windows.Forms.Label labelCode;
        private System.Windows.Forms.TextBox textBoxCode;
        private System.Windows.Forms.Label labelData;
        private System.Windows.Forms.TextBox textBoxData;
        private System.Windows.Forms.CheckBox checkBoxRaw;
        private System.Windows.Forms.Button buttonSend;
        private System.Windows.Forms.Label labelStatus;

        private UsbXp usbXp;
        private UartSp uartSp;

        protected override void Dispose(bool disposing)
        {
            // The container holds both links, so they are disposed only on the disposing path and
            // not when called from a finalizer.
            if( disposing && ( components != null ) ) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.listBoxRx = new System.Windows.Forms.ListBox();
            this.labelCode = new System.Windows.Forms.Label();
            this.textBoxCode = new System.Windows.Forms.TextBox();
            this.labelData = new System.Windows.Forms.Label();
            this.textBoxData = new System.Windows.Forms.TextBox();
            this.checkBoxRaw = new System.Windows.Forms.CheckBox();
            this.buttonSend = new System.Windows.Forms.Button();
            this.labelStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // listBoxRx
            // 
            this.listBoxRx.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.listBoxRx.Location = new System.Drawing.Point(12, 12);
            this.listBoxRx.Name = "listBoxRx";
            this.listBoxRx.Size = new System.Drawing.Size(460, 264);
            this.listBoxRx.TabIndex = 0;
            // 
            // labelCode
            // 
            this.labelCode.AutoSize = true;
            this.labelCode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelCode.Location = new System.Drawing.Point(12, 291);
            this.labelCode.Name = "labelCode";
            this.labelCode.Text = "Code";
            // 
            // textBoxCode
            // 
            this.textBoxCode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.textBoxCode.Location = new System.Drawing.Point(50, 288);
            this.textBoxCode.Name = "textBoxCode";
            this.textBoxCode.Size = new System.Drawing.Size(30, 20);
            this.textBoxCode.TabIndex = 1;
            // 
            // labelData
            // 
            this.labelData.AutoSize = true;
            this.labelData.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelData.Location = new System.Drawing.Point(90, 291);
            this.labelData.Name = "labelData";
            this.labelData.Text = "Data";
            // 
            // textBoxData
            // 
            this.textBoxData.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxData.Location = new System.Drawing.Point(126, 288);
            this.textBoxData.Name = "textBoxData";
            this.textBoxData.Size = new System.Drawing.Size(216, 20);
            this.textBoxData.TabIndex = 2;
            // 
            // checkBoxRaw
            // 
            this.checkBoxRaw.AutoSize = true;
            this.checkBoxRaw.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.checkBoxRaw.Location = new System.Drawing.Point(350, 290);
            this.checkBoxRaw.Name = "checkBoxRaw";
            this.checkBoxRaw.Size = new System.Drawing.Size(48, 17);
            this.checkBoxRaw.TabIndex = 3;
            this.checkBoxRaw.Text = "Raw";
            // 
            // buttonSend
            // 
            this.buttonSend.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonSend.Location = new System.Drawing.Point(397, 286);
            this.buttonSend.Name = "buttonSend";
            this.buttonSend.Size = new System.Drawing.Size(75, 23);
            this.buttonSend.TabIndex = 4;
            this.buttonSend.Text = "Send";
            this.buttonSend.Click += new System.EventHandler(this.buttonSend_Click);
            // 
            // labelStatus
            // 
            this.labelStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.labelStatus.Location = new System.Drawing.Point(12, 318);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(460, 18);
            this.labelStatus.Text = "Disconnected";
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 341);
            this.Controls.Add(this.listBoxRx);
            this.Controls.Add(this.labelCode);
            this.Controls.Add(this.textBoxCode);
            this.Controls.Add(this.labelData);
            this.Controls.Add(this.textBoxData);
            this.Controls.Add(this.checkBoxRaw);
            this.Controls.Add(this.buttonSend);
            this.Controls.Add(this.labelStatus);
            this.Name = "FormMain";
            this.Text = "dvp2_tuner";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public FormMain()
        {
            InitializeComponent();
            // Both links start polling at once; they go with the window's components.
            usbXp = new UsbXp(this);
            uartSp = new UartSp(this);
            components.Add(usbXp);
            components.Add(uartSp);
        }

        /// <summary>
        /// Called by either link for each good frame. data is the link's receive buffer, which the
        /// next frame overwrites, so the first size bytes are copied here.
        /// </summary>
        public void comDataRdy(byte code, byte[] data, UInt16 size)
        {
            // The copy keeps only this frame's bytes. For example, code 5 with size 3 and a buffer
            // starting 01 C0 DB becomes "01-C0-DB" from BitConverter, and the list line reads "05:
            // 01 C0 DB".
            byte[] payload = new byte[size];
            Array.Copy(data, payload, size);
            listBoxRx.Items.Add(code.ToString("X2") + ": " + BitConverter.ToString(payload).Replace('-', ' '));
            // Each received frame sets the status again, so it goes back to Connected after
            // comDisc or after any send-row message.
            labelStatus.Text = "Connected";
        }

        public void comDisc()
        {
            labelStatus.Text = "Disconnected";
        }

        /// <summary>
        /// Sends through the USB link and, when that fails, through the UART link.
        /// </summary>
        private void buttonSend_Click(object sender, EventArgs e)
        {
            // In raw mode the parse below is skipped, so code stays 0, and the raw send calls do
            // not take a code.
            byte code = 0;
            bool sent;

            // HexNumber accepts "5" or "05" as 5. An empty field, or "100" (256, too large for a
            // byte), fails and stops the send before the data is read.
            if( !checkBoxRaw.Checked && !byte.TryParse(textBoxCode.Text, NumberStyles.HexNumber, null, out code) ) {
                labelStatus.Text = "Code: one hex byte expected";
                return;
            }
            // Runs of spaces give no empty words, but only spaces split. An empty field gives a
            // zero-length payload, which is still sent.
            string[] words = textBoxData.Text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] data = new byte[words.Length];
            for( int i=0; i<words.Length; i++ ) {
                if( !byte.TryParse(words[i], NumberStyles.HexNumber, null, out data[i]) ) {
                    labelStatus.Text = "Data: '" + words[i] + "' is not a hex byte";
                    return;
                }
            }

            if( checkBoxRaw.Checked ) {
                // Because of the short-circuit, the UART link is used only when the USB link
                // returns false.
                sent = usbXp.uspSendRaw(data, (UInt16)data.Length) || uartSp.uspSendRaw(data, (UInt16)data.Length);
            }
            else {
                sent = usbXp.uspSend(data, (UInt16)data.Length, code) || uartSp.uspSend(data, (UInt16)data.Length, code);
            }
            labelStatus.Text = sent ? "Sent" : "Not sent";
        }

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The USB link gets no explicit call here.
            uartSp.spClose();
        }
    }
}
