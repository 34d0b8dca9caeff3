// Plays Windows Explorer's part: hands a file to ThumbnailProvider as an IStream and saves the thumbnail as a PNG.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ThumbnailTest;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace ThumbnailHost
{
    /// <summary>
    /// Wraps a read-only FileStream as a COM IStream so that ThumbnailProvider can read a file on
    /// disk. Read, Seek and Stat all use the same stream, so each read continues from the position
    /// left by the last Read or Seek.
    /// </summary>
    public class FileIStream : IStream
    {
        private readonly FileStream file;

        public FileIStream(string path)
        {
            file = File.OpenRead(path);
        }

        /// <summary>
        /// Fills pv from index 0 with up to cb bytes. The count can be lower than cb and is 0 at
        /// end of file. A zero pcbRead means the caller does not want the count, so nothing is
        /// written.
        /// </summary>
        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = file.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
                Marshal.WriteInt32(pcbRead, read);
        }

        /// <summary>
        /// The cast works because the COM seek origins SET, CUR and END are 0, 1 and 2, the same
        /// values as SeekOrigin's Begin, Current and End. The new absolute position is returned
        /// only when plibNewPosition is not zero.
        /// </summary>
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long position = file.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
                Marshal.WriteInt64(plibNewPosition, position);
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            // Type 2 is STGTY_STREAM. grfStatFlag is ignored, so the name is filled in even when
            // the caller asks for no name.
            pstatstg = new STATSTG { pwcsName = file.Name, type = 2, cbSize = file.Length };
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new NotImplementedException();
        public void SetSize(long libNewSize) => throw new NotImplementedException();
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotImplementedException();
        public void Commit(int grfCommitFlags) => throw new NotImplementedException();
        public void Revert() => throw new NotImplementedException();
        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotImplementedException();
        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotImplementedException();
        public void Clone(out IStream ppstm) => throw new NotImplementedException();
    }

    public static class Program
    {
        /// <summary>
        /// Acts as Explorer does: it calls Initialize with grfMode 0, which is STGM_READ, then
        /// GetThumbnail. It returns the bitmap handle and discards the alpha type. A zero handle
        /// means no thumbnail.
        /// </summary>
        public static IntPtr Thumbnail(string path, uint size)
        {
            ThumbnailProvider provider = new ThumbnailProvider();
            provider.Initialize(new FileIStream(path), 0);
            IntPtr hBitmap;
            uint bitmapType;
            provider.GetThumbnail(size, out hBitmap, out bitmapType);
            return hBitmap;
        }

        /// <summary>
        /// The exit code is 2 when there are not exactly three arguments, 1 when there is no
        /// thumbnail, and 0 after saving. uint.Parse throws if the size is not a number.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: ThumbnailHost <file> <size> <out.png>");
                return 2;
            }
            IntPtr hBitmap = Thumbnail(args[0], uint.Parse(args[1]));
            if (hBitmap == IntPtr.Zero)
            {
                Console.Error.WriteLine("no thumbnail for " + args[0]);
                return 1;
            }
            // The output is always PNG, whatever extension args[2] has.
            Image.FromHbitmap(hBitmap).Save(args[2], ImageFormat.Png);
            return 0;
        }
    }
}
