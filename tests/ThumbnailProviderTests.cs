using System;
using System.Drawing;
using System.IO;
using ThumbnailHost;
using ThumbnailTest;
using Xunit;

namespace PeldeVik.Tests
{
    public class ThumbnailProviderTests
    {
        private static IntPtr Thumbnail(string path, uint size)
        {
            ThumbnailProvider provider = new ThumbnailProvider();
            provider.Initialize(new FileIStream(path), 0);
            IntPtr hBitmap;
            uint bitmapType;
            provider.GetThumbnail(size, out hBitmap, out bitmapType);
            return hBitmap;
        }

        [Theory]
        [InlineData("riff.ofm", 0xFF0000)]
        [InlineData("design.ofm", 0x0000FF)]
        public void GivesTheEmbeddedImageAtTheAskedSize(string file, int rgb)
        {
            IntPtr hBitmap = Thumbnail(file, 48);
            Assert.NotEqual(IntPtr.Zero, hBitmap);
            Bitmap bmp = Image.FromHbitmap(hBitmap);
            Assert.Equal(new Size(48, 48), bmp.Size);
            Assert.Equal(rgb, bmp.GetPixel(24, 24).ToArgb() & 0xFFFFFF);
        }

        [Fact]
        public void GivesNoThumbnailForOtherFiles()
        {
            string notOfm = Path.GetTempFileName();
            File.Copy("riff.ofm", notOfm, true);
            Assert.Equal(IntPtr.Zero, Thumbnail(notOfm, 48));
            File.Delete(notOfm);
            Assert.Equal(IntPtr.Zero, Thumbnail("plain.ofm", 48));
            Assert.Equal(IntPtr.Zero, Thumbnail("nodesign.ofm", 48));
        }
    }
}
