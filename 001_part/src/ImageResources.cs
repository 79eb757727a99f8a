using System.Drawing;

namespace autoUpd
{
    public static class ImageResources
    {
        /// <summary>
        /// Missing art: a blank placeholder for the product picture.
        /// </summary>
        public static Image GetProductImage()
        {
            return new Bitmap(56, 44);
        }
    }
}
