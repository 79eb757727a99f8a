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

    public static class PointExtensions
    {
        public static Point Subtract(this Point point, Point other)
        {
            return new Point(point.X - other.X, point.Y - other.Y);
        }
    }
}
