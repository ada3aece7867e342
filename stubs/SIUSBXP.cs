// Stand-in for Silicon Labs' USBXpress library (a Windows DLL). It reaches the bridge's serial
// side as the serial line named by the environment variable SIUSBXP_PORT, and holds only the
// members that UsbXp calls.
using System;
using System.IO;
using System.IO.Ports;

namespace dvp2_tuner
{
    public static class SIUSBXP
    {
        public const int SI_SUCCESS = 0;
        public const int SI_DEVICE_IO_FAILED = 1;

        private static SerialPort port;
        private static IntPtr openHandle = (IntPtr)(-1);
        private static int opened;

        /// <summary>
        /// One device while the path named by SIUSBXP_PORT exists, none otherwise.
        /// </summary>
        public static int SI_GetNumDevices(ref uint numDevices)
        {
            string path = Environment.GetEnvironmentVariable("SIUSBXP_PORT");
            numDevices = ( path != null && File.Exists(path) ) ? 1u : 0u;
            return SI_SUCCESS;
        }

        /// <summary>
        /// The device index is ignored here; every call opens the SIUSBXP_PORT line. The library
        /// opens the device with that index.
        /// </summary>
        public static int SI_Open(uint device, ref IntPtr handle)
        {
            try {
                port = new SerialPort(Environment.GetEnvironmentVariable("SIUSBXP_PORT"));
                port.ReadTimeout = 500;
                port.WriteTimeout = 500;
                port.Open();
            }
            catch (Exception) {
                return SI_DEVICE_IO_FAILED;
            }
            openHandle = (IntPtr)(++opened);
            handle = openHandle;
            return SI_SUCCESS;
        }

        public static int SI_Close(IntPtr handle)
        {
            if( handle != openHandle ) {
                return SI_DEVICE_IO_FAILED;
            }
            openHandle = (IntPtr)(-1);
            try {
                port.Close();
            }
            catch (Exception) {
                return SI_DEVICE_IO_FAILED;
            }
            return SI_SUCCESS;
        }

        public static int SI_FlushBuffers(IntPtr handle, byte flushTransmit, byte flushReceive)
        {
            if( handle != openHandle ) {
                return SI_DEVICE_IO_FAILED;
            }
            try {
                if( flushTransmit != 0 ) port.DiscardOutBuffer();
                if( flushReceive != 0 ) port.DiscardInBuffer();
            }
            catch (Exception) {
                return SI_DEVICE_IO_FAILED;
            }
            return SI_SUCCESS;
        }

        public static int SI_SetBaudRate(IntPtr handle, uint baudRate)
        {
            if( handle != openHandle ) {
                return SI_DEVICE_IO_FAILED;
            }
            try {
                port.BaudRate = (int)baudRate;
            }
            catch (Exception) {
                return SI_DEVICE_IO_FAILED;
            }
            return SI_SUCCESS;
        }

        /// <summary>
        /// numBytes is how many received bytes wait to be read; 0 on a failure.
        /// </summary>
        public static int SI_CheckRXQueue(IntPtr handle, ref uint numBytes, ref uint queueStatus)
        {
            // queueStatus is never written by this stub, whereas the library reports the receive
            // queue's state through it.
            numBytes = 0;
            if( handle != openHandle ) {
                return SI_DEVICE_IO_FAILED;
            }
            try {
                numBytes = (uint)port.BytesToRead;
            }
            catch (Exception) {
                return SI_DEVICE_IO_FAILED;
            }
            return SI_SUCCESS;
        }

        public static int SI_Read(IntPtr handle, byte[] buffer, uint numBytesToRead, ref uint numBytesRead, IntPtr overlapped)
        {
            numBytesRead = 0;
            if( handle != openHandle ) {
                return SI_DEVICE_IO_FAILED;
            }
            try {
                while( numBytesRead < numBytesToRead ) {
                    numBytesRead += (uint)port.Read(buffer, (int)numBytesRead, (int)(numBytesToRead - numBytesRead));
                }
            }
            catch (Exception) {
                return SI_DEVICE_IO_FAILED;
            }
            return SI_SUCCESS;
        }

        public static int SI_Write(IntPtr handle, byte[] buffer, uint numBytesToWrite, ref uint numBytesWritten, IntPtr overlapped)
        {
            numBytesWritten = 0;
            if( handle != openHandle ) {
                return SI_DEVICE_IO_FAILED;
            }
            try {
                port.Write(buffer, 0, (int)numBytesToWrite);
            }
            catch (Exception) {
                return SI_DEVICE_IO_FAILED;
            }
            numBytesWritten = numBytesToWrite;
            return SI_SUCCESS;
        }
    }
}
