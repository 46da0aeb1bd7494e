/*
 * Wraps a SerialPort with blocking and task-returning reads and writes. A failed read or write
 * closes the connection, reports the exception through ExceptionThrown and returns normally
 * instead of throwing. Reads yield data only after Open, and after any failure IsOpen stays false
 * until Open is called again.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Ports;

namespace SimpleBGCProtocol
{
    public class SerialPortConnection :ExceptionThrownEventSource
    {
        private readonly SerialPort _port;
        private bool _internalIsOpen;

        /// <summary>
        /// Uses 8 data bits, one stop bit, no parity, DTR and RTS off, a 40960-byte receive buffer
        /// and a 2000 ms read timeout. The port is not opened here.
        /// </summary>
        public SerialPortConnection(string portName, int baudRate = 115200)
        {
            _port = new SerialPort(portName, baudRate)
            {
                PortName = portName,
                DataBits = 8,
                StopBits = StopBits.One,
                Parity = Parity.None,
                BaudRate = baudRate,
                DtrEnable = false,
                RtsEnable = false,
                ReadBufferSize = 40960,
                ReadTimeout = 2000
            };
        }

        public Task OpenAsync()
        {
            Open();
            return TaskUtils.CompletedTask;
        }

        public void Open()
        {
            _port.Open();
            // Set only after _port.Open returns, so an Open that throws leaves IsOpen false.
            _internalIsOpen = true;
        }

        public void Close()
        {
            // Cleared first, so waiting reads see IsOpen false and return 0 even if _port.Close
            // throws.
            _internalIsOpen = false;
            try
            {
                _port.Close();
            }
            catch (Exception e)
            {
                RaiseExceptionThrown(e);
            }
        }

        /// <summary>
        /// Polls every 5 ms until count bytes are buffered, so it can wait indefinitely on a silent
        /// open port. It returns 0 if the connection closes while waiting or the read fails.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            while (!IsOpen || Available < count)
            {
                if (!IsOpen)
                {
                    return 0;
                }

                Thread.Sleep(5);
            }

            try
            {
                return _port.Read(buffer, offset, count);
            }
            catch (Exception ex)
            {
                Close();
                RaiseExceptionThrown(ex);
                return 0;
            }
        }

        public async Task<int> ReadAsync(byte[] buffer, int offset, int count)
        {
            while (!IsOpen || Available < count)
            {
                if (!IsOpen)
                {
                    return 0;
                }

                await TaskUtils.Delay(5).ConfigureAwait(false);
            }
            try
            {
                return _port.Read(buffer, offset, count);
            }
            catch (Exception e)
            {
                Close();
                RaiseExceptionThrown(e);
                return 0;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                _port.Write(buffer, offset, count);
            }
            catch (Exception e)
            {
                Close();
                RaiseExceptionThrown(e);
            }
        }

        /// <summary>
        /// Writes synchronously on the calling thread and returns an already completed task.
        /// </summary>
        public Task WriteAsync(byte[] buffer, int offset, int count)
        {
            try
            {
                _port.Write(buffer, offset, count);
            }
            catch (Exception e)
            {
                Close();
                RaiseExceptionThrown(e);
            }
            return TaskUtils.CompletedTask;
        }

        /// <summary>
        /// True only when Open has run since the last Close and the underlying port also reports
        /// open.
        /// </summary>
        public bool IsOpen => _internalIsOpen && _port.IsOpen;

        public string PortName => _port.PortName;

        public int Available => _port.BytesToRead;
    }
}
