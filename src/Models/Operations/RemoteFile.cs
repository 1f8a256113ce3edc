using System.Drawing;
using System.IO;

namespace NSEC.Core.Models.Operations
{
    public static class RemoteFile
    {
        /// <summary>
        /// An image from the bytes of an image file, such as a program's icon.
        /// </summary>
        public static Bitmap FromByteToBitmap(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                return new Bitmap(Image.FromStream(stream));
            }
        }
    }
}
