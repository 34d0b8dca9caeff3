/*
 * Runs ThumbnailProvider through Program.Thumbnail on sample .ofm files found relative to the
 * working directory. The tests check the bitmap size and the colour of its centre pixel, and check
 * that unsuitable files give a zero handle. The registration test invokes the provider's COM
 * register and unregister methods by reflection, then reads HKEY_CLASSES_ROOT.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ThumbnailHost;
using ThumbnailTest;
using Xunit;

namespace PeldeVik.Tests
{
    public class ThumbnailProviderTests
    {
        [Theory]
        [InlineData("riff.ofm", 0xFF0000)]
        [InlineData("design.ofm", 0x0000FF)]
        public void GivesTheEmbeddedImageAtTheAskedSize(string file, int rgb)
        {
            IntPtr hBitmap = Program.Thumbnail(file, 48);
            Assert.NotEqual(IntPtr.Zero, hBitmap);
            Bitmap bmp = Image.FromHbitmap(hBitmap);
            Assert.Equal(new Size(48, 48), bmp.Size);
            // (24, 24) is the centre of the 48×48 bitmap. Masking with 0xFFFFFF drops the alpha
            // byte, so opaque red becomes 0xFF0000.
            Assert.Equal(rgb, bmp.GetPixel(24, 24).ToArgb() & 0xFFFFFF);
        }

        [Fact]
        public void GivesNoThumbnailForOtherFiles()
        {
            // The temporary file has the same bytes as riff.ofm under a name that does not end in
            // .ofm. The expected zero handle shows that the name reported through Stat matters,
            // not only the content.
            string notOfm = Path.GetTempFileName();
            File.Copy("riff.ofm", notOfm, true);
            Assert.Equal(IntPtr.Zero, Program.Thumbnail(notOfm, 48));
            File.Delete(notOfm);
            Assert.Equal(IntPtr.Zero, Program.Thumbnail("plain.ofm", 48));
            Assert.Equal(IntPtr.Zero, Program.Thumbnail("nodesign.ofm", 48));
        }

        [Fact]
        public void RegistersAsTheThumbnailHandlerOfOfmFiles()
        {
            // This is the ShellEx subkey for IThumbnailProvider. Its default value must be the
            // provider's CLSID after registering, and the key must be gone after unregistering.
            const string key = @".ofm\ShellEx\{e357fccd-a995-4576-b01f-234630154e96}";
            CallAsRegasm(typeof(ComRegisterFunctionAttribute));
            Assert.Equal("{F039D92E-5EC1-4015-8CA6-CD6F938E2F92}", Registry.ClassesRoot.OpenSubKey(key).GetValue(null));
            CallAsRegasm(typeof(ComUnregisterFunctionAttribute));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(key));
        }

        private static void CallAsRegasm(Type attribute)
        {
            Type type = typeof(ThumbnailProvider);
            // Does what regasm does: it invokes the single public static method marked with the
            // attribute and passes it the type. Single throws if there are no such methods or more
            // than one.
            type.GetMethods().Single(m => m.IsDefined(attribute, false)).Invoke(null, new object[] { type });
        }
    }
}
