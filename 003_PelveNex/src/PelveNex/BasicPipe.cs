using System;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace PelveNex
{
    /// <summary>
    /// One end of the browser pipe. Every message goes as a 4-byte length (BitConverter order)
    /// followed by that many UTF-8 bytes, so each DataReceived event carries exactly one whole
    /// message in an array of exactly Len bytes.
    /// </summary>
    public abstract class BasicPipe
    {
        public event EventHandler<PipeEventArgs> DataReceived;
        /// <summary>
        /// Raised by the byte reader when the other end closes the pipe or a read fails, not after
        /// Close.
        /// </summary>
        public event EventHandler PipeClosed;

        protected PipeStream pipeStream;
        /// <summary>
        /// Called by the derived class once the pipe is connected, e.g. p => p.StartByteReaderAsync().
        /// </summary>
        protected Action<BasicPipe> asyncReaderStart;
        private bool closed;

        public void WriteString(string str)
        {
            byte[] data = Encoding.UTF8.GetBytes(str);
            pipeStream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            pipeStream.Write(data, 0, data.Length);
            pipeStream.Flush();
        }

        public void Close()
        {
            closed = true;
            pipeStream.Close();
        }

        /// <summary>
        /// Reads messages until the pipe ends. The reads continue on pool threads, not on the
        /// caller's context, so a caller that blocks waiting for a reply still gets it.
        /// </summary>
        public async void StartByteReaderAsync()
        {
            try
            {
                byte[] lengthBuffer = new byte[4];
                while (await ReadAll(lengthBuffer).ConfigureAwait(false))
                {
                    int length = BitConverter.ToInt32(lengthBuffer, 0);
                    byte[] data = new byte[length];
                    if (!await ReadAll(data).ConfigureAwait(false))
                    {
                        break;
                    }
                    DataReceived?.Invoke(this, new PipeEventArgs(data, length));
                }
            }
            catch (Exception)
            {
            }
            if (!closed)
            {
                PipeClosed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// False when the pipe ends before the buffer is full.
        /// </summary>
        private async Task<bool> ReadAll(byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = await pipeStream.ReadAsync(buffer, offset, buffer.Length - offset).ConfigureAwait(false);
                if (read <= 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }
    }
}
