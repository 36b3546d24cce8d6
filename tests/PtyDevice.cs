using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace MuseV3Viewer.Tests
{
    /// <summary>
    /// Plays the node at the far end of a pseudo-terminal: USBNode opens PortName, and every
    /// request frame ('?' '!' command length payload '!' '?') it writes is handed to Reply, whose
    /// answer, if any, is written back.
    /// </summary>
    sealed class PtyDevice : IDisposable
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int close(int fd);

        private const int O_RDWR = 0x2, O_NOCTTY = 0x100;
        private readonly int master_;
        private readonly List<byte> pending_ = new List<byte>();
        private readonly Thread reader_;
        private volatile bool disposed_;

        public string PortName { get; }
        /// <summary>
        /// Given the command byte (with its read bit) and the payload; returns the bytes to send.
        /// </summary>
        public Func<byte, byte[], byte[]> Reply = (command, payload) => null;
        public readonly List<(byte command, byte[] payload)> Requests = new List<(byte, byte[])>();

        public PtyDevice()
        {
            master_ = posix_openpt(O_RDWR | O_NOCTTY);
            if (master_ < 0 || grantpt(master_) != 0 || unlockpt(master_) != 0)
                throw new InvalidOperationException("No pseudo-terminal: " + Marshal.GetLastWin32Error());
            PortName = Marshal.PtrToStringAnsi(ptsname(master_));
            reader_ = new Thread(Run) { IsBackground = true };
            reader_.Start();
        }

        /// <summary>
        /// A reply frame: '?' '!' 0 length command status payload '!' '?'.
        /// </summary>
        public static byte[] Frame(byte command, byte status, params byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 8];
            frame[0] = (byte)'?';
            frame[1] = (byte)'!';
            frame[3] = (byte)(payload.Length + 2);
            frame[4] = command;
            frame[5] = status;
            payload.CopyTo(frame, 6);
            frame[frame.Length - 2] = (byte)'!';
            frame[frame.Length - 1] = (byte)'?';
            return frame;
        }

        public void Write(byte[] data)
        {
            write(master_, data, (IntPtr)data.Length);
        }

        private void Run()
        {
            byte[] buffer = new byte[4096];
            while (!disposed_)
            {
                long count = (long)read(master_, buffer, (IntPtr)buffer.Length);
                if (count <= 0)
                {
                    // EIO while no one holds the other end open.
                    Thread.Sleep(10);
                    continue;
                }
                for (int i = 0; i < count; i++)
                    pending_.Add(buffer[i]);
                while (pending_.Count >= 6)
                {
                    if (pending_[0] != '?' || pending_[1] != '!')
                    {
                        pending_.RemoveAt(0);
                        continue;
                    }
                    int total = pending_[3] + 6;
                    if (pending_.Count < total)
                        break;
                    byte command = pending_[2];
                    byte[] payload = pending_.GetRange(4, pending_[3]).ToArray();
                    pending_.RemoveRange(0, total);
                    lock (Requests)
                        Requests.Add((command, payload));
                    byte[] reply = Reply(command, payload);
                    if (reply != null)
                        Write(reply);
                }
            }
        }

        /// <summary>
        /// Call after the other end is closed, so the reader is not blocked; the descriptor is
        /// closed only once the reader has stopped, since its number is soon reused.
        /// </summary>
        public void Dispose()
        {
            disposed_ = true;
            reader_.Join(1000);
            close(master_);
        }
    }
}
