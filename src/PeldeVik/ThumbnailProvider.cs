/*
 * Acts as a Windows shell thumbnail handler for files ending in ".ofm", exposed as a COM class.
 * The shell first calls Initialize, which keeps the stream and its file name, and then calls
 * GetThumbnail. GetThumbnail reads the whole stream into memory and finds an embedded image in one
 * of two ways. If the data starts with "RIFF", it reads the image from a "thmb" chunk. Otherwise
 * it opens the data as a compound file and reads its "Design Icon" stream. Register and Unregister
 * add and remove the registry key that links the extension to this class.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32;
using ComIStream = System.Runtime.InteropServices.ComTypes.IStream; 

namespace ThumbnailTest
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("F039D92E-5EC1-4015-8CA6-CD6F938E2F92")]
    [ProgId("ThumbnailTest.ThumbnailProvider")]
    public class ThumbnailProvider : IThumbnailProvider, IInitializeWithStream
    {
        /// <summary>
        /// Set by Initialize; GetStreamContents reads from it.
        /// </summary>
        private ComIStream stream;
        /// <summary>
        /// Name reported by the stream's Stat; GetThumbnail only works when it ends in ".ofm", and
        /// the test is case-sensitive.
        /// </summary>
        private string m_filename;

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        static extern int StgIsStorageFile([MarshalAs(UnmanagedType.LPWStr)] string pwcsName);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        static extern int StgOpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgPriority, STGM grfMode, IntPtr snbExclude, uint reserved, out IStorage ppstgOpen);

        [DllImport("ole32.dll", ExactSpelling = true)]
        static extern int StgOpenStorageOnILockBytes(ILockBytes plkbyt, IStorage pStgPriority, STGM grfMode, IntPtr snbExclude, uint reserved, out IStorage ppstgOpen);

        [DllImport("ole32.dll", ExactSpelling = true)]
        public static extern int CreateILockBytesOnHGlobal(IntPtr hGlobal, [MarshalAs(UnmanagedType.Bool)] bool fDeleteOnRelease, out ILockBytes ppLkbyt);

        [DllImport("kernel32.dll", EntryPoint = "GetFullPathName")]
        static extern uint GetFullPathName(string lpFileName, uint nBufferLength, [Out] StringBuilder lpBuffer, out StringBuilder lpFilePart);

        #region IThumbnailProvider Members
        /// <summary>
        /// Leaves hBitmap as zero and bitmapType as 0 when the file is not matched or when any step
        /// throws, because the catch block below swallows every exception.
        /// </summary>
        public void GetThumbnail( uint squareLength, out IntPtr hBitmap, out uint bitmapType)
        {
            hBitmap = IntPtr.Zero;
            bitmapType = 0;
            try
            {
                if (m_filename.EndsWith(".ofm"))
                {
                    byte[] buffer = GetStreamContents();

                    MemoryStream mems = new MemoryStream(buffer);

                    // Code page 28591 turns each byte into exactly one char, so string indexes
                    // equal the byte offsets used by the Seek below.
                    System.IO.StreamReader reader = new System.IO.StreamReader(mems, Encoding.GetEncoding(28591));
                    string text = reader.ReadToEnd();

                    if (text.StartsWith("RIFF"))
                    {
                        // The four bytes after the "thmb" tag hold the chunk size, and the image
                        // data starts at nIndex + 8.
                        int nIndex = text.IndexOf("thmb");
                        string hex_size = ConvertToHex(text.Substring(nIndex + 4, 4));

                        int bigEndianSize = int.Parse(hex_size, System.Globalization.NumberStyles.HexNumber);
                        // Reverses the byte order, because the size is stored little-endian but
                        // the hex text was parsed most-significant byte first. For example, bytes
                        // 10 27 00 00 become "10270000", which parses to 0x10270000 and swaps to
                        // 0x2710, which is 10000.
                        int nThumbSize = (int)((bigEndianSize << 24) & 0xFF000000) | (bigEndianSize << 8) & 0x00FF0000 | (bigEndianSize >> 8) & 0x0000FF00 | (bigEndianSize >> 24) & 0x000000FF;

                        byte[] arr = new byte[nThumbSize];

                        mems.Seek(nIndex + 8, SeekOrigin.Begin);

                        mems.Read(arr, 0, nThumbSize);
                        mems.Close();

                        Stream readStream = new MemoryStream(arr);

                        Bitmap bmp = new Bitmap(readStream);
                        // Scales the image to a square of squareLength by squareLength pixels
                        // without keeping its aspect ratio.
                        bmp = new Bitmap(bmp, (int)squareLength, (int)squareLength);

                        hBitmap = bmp.GetHbitmap(); // Interop
                    }
                    else
                    {
                        ILockBytes pLocks = null;
                        IStorage pStorage = null;
                        uint written = 0;
                        // Builds an in-memory ILockBytes from the file bytes, so
                        // StgOpenStorageOnILockBytes can open the compound file without a path on
                        // disk.
                        CreateILockBytesOnHGlobal(IntPtr.Zero, true, out pLocks);
                        IntPtr hGlobal = Marshal.AllocHGlobal(buffer.Length);
                        Marshal.Copy(buffer, 0, hGlobal, buffer.Length);
                        pLocks.WriteAt(0, hGlobal, (uint)buffer.Length, out written);
                        // The temporary unmanaged buffer is freed once WriteAt has written its
                        // contents into the lock bytes.
                        Marshal.FreeHGlobal(hGlobal);
                        StgOpenStorageOnILockBytes(pLocks, null, STGM.STGM_TRANSACTED | STGM.STGM_SHARE_DENY_WRITE, IntPtr.Zero, 0, out pStorage);
                        if (pStorage != null)
                        {
                            ComIStream streamDesignInfo = null;
                            pStorage.OpenStream("Design Icon", IntPtr.Zero, STGM.STGM_SHARE_EXCLUSIVE | STGM.STGM_READ, 0, out streamDesignInfo);
                            if (streamDesignInfo != null)
                            {
                                System.Runtime.InteropServices.ComTypes.STATSTG iconStreamStats;
                                streamDesignInfo.Stat(out iconStreamStats, (int)STATFLAG.STATFLAG_NONAME);
                                // The first four bytes are a size prefix and are left out. For
                                // example, a stream with cbSize 1004 gives a payload of 1000
                                // bytes.
                                byte[] binaryPayload = new byte[iconStreamStats.cbSize - 4]; // first 4 bytes are streamsize
                                // Origin 0 measures the seek from the start of the stream, so
                                // reading begins right after the prefix.
                                streamDesignInfo.Seek(4, 0, IntPtr.Zero);
                                streamDesignInfo.Read(binaryPayload, binaryPayload.Length, IntPtr.Zero);


                                Stream readStream = new MemoryStream(binaryPayload);
                                Bitmap bmp = new Bitmap(readStream);
                                bmp = new Bitmap(bmp, (int)squareLength, (int)squareLength);
                                hBitmap = bmp.GetHbitmap();
                            }
                        }
                    }
                }
            }
            catch
            {
            }




        }

        /// <summary>
        /// Writes each char as two lowercase hex digits, so "AB" becomes "4142". Chars read through
        /// code page 28591 never go above 0xFF, so each one gives exactly two digits.
        /// </summary>
        public string ConvertToHex(string asciiString)
        {
            string hex = "";
            foreach (char c in asciiString)
            {
                hex += String.Format("{0:x2}", (uint)c);
            }
            return hex;
        }
        #endregion

        [ComRegisterFunction]
        public static void Register(Type t)
        {
            // Sets the default value of the extension's ShellEx key for the IThumbnailProvider
            // GUID to this class's GUID, in braces and upper case.
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(ThumbnailHandlerKey))
            {
                key.SetValue(null, t.GUID.ToString("B").ToUpper());
            }
        }

        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            // Passing false means no exception is thrown if the key does not exist.
            Registry.ClassesRoot.DeleteSubKeyTree(ThumbnailHandlerKey, false);
        }

        const string ThumbnailHandlerKey = @".ofm\ShellEx\{e357fccd-a995-4576-b01f-234630154e96}";

        #region IInitializeWithStream Members
        /// <summary>
        /// Must run before GetThumbnail. Without it, m_filename is null and GetThumbnail returns no
        /// bitmap.
        /// </summary>
        public void Initialize(ComIStream stream, uint grfMode)
        {
            this.stream = stream;
            System.Runtime.InteropServices.ComTypes.STATSTG stg;
            this.stream.Stat(out stg, (int)STATFLAG.STATFLAG_DEFAULT);

            m_filename = stg.pwcsName;
        }

        #endregion

        protected ComIStream Stream
        {
            get { return stream; }
            set { stream = value; }
        }

        /// <summary>
        /// Reads cbSize bytes from the stream's current position into one array. pcbRead points to
        /// an 8-byte block that only exists for the call and is freed right after.
        /// </summary>
        protected byte[] GetStreamContents()
        {
            System.Runtime.InteropServices.ComTypes.STATSTG stat;
            stream.Stat(out stat, (int)STATFLAG.STATFLAG_NONAME);
            byte[] buffer = new byte[stat.cbSize];
            IntPtr pcbRead = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(UInt64)));
            stream.Read(buffer, buffer.Length, pcbRead);
            Marshal.FreeCoTaskMem(pcbRead);
            return buffer;
        }
    }
    [ComVisible(true)]
    [Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInitializeWithStream
    {
        void Initialize(ComIStream stream,
                        uint grfMode);
    }

    /// <summary>
    /// The GUID matches the interface id used in ThumbnailHandlerKey.
    /// </summary>
    [ComVisible(true)]
    [Guid("e357fccd-a995-4576-b01f-234630154e96")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IThumbnailProvider
    {
        void GetThumbnail(uint squareLength, out IntPtr hBitmap, out uint bitmapType);
    }

    /// <summary>
    /// Only the first vtable slots of IStorage are declared, in their COM order, so only these two
    /// methods can be called through it.
    /// </summary>
    [ComImport]
    [Guid("0000000b-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStorage
    {
        void CreateStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, STGM grfMode, uint reserved1, uint reserved2, out ComIStream ppstm);
        void OpenStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr reserved1, STGM grfMode, uint reserved2, out ComIStream ppstm);
    }

    /// <summary>
    /// Declares only the first two ILockBytes slots, ReadAt and WriteAt, in their vtable order.
    /// </summary>
    [ComImport]
    [Guid("0000000a-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILockBytes
    {
        void ReadAt(ulong ulOffset, IntPtr pv, uint cb, out uint pcbRead);
        void WriteAt(ulong ulOffset, IntPtr pv, uint cb, out uint pcbWritten);
    }

    /// <summary>
    /// STGM_READ is zero, so combining it with other flags adds no bits.
    /// </summary>
    [Flags]
    public enum STGM : uint
    {
        STGM_READ = 0x0,
        STGM_SHARE_EXCLUSIVE = 0x10,
        STGM_SHARE_DENY_WRITE = 0x20,
        STGM_TRANSACTED = 0x10000
    }

    public enum STGTY : int
    {
        STGTY_STORAGE = 1,
        STGTY_STREAM = 2,
        STGTY_LOCKBYTES = 3,
        STGTY_PROPERTY = 4
    }

    /// <summary>
    /// STATFLAG_NONAME asks Stat not to return the name. STATFLAG_DEFAULT, used in Initialize, does
    /// return it.
    /// </summary>
    public enum STATFLAG : uint
    {
        STATFLAG_DEFAULT = 0,
        STATFLAG_NONAME = 1,
        STATFLAG_NOOPEN = 2
    }
}
