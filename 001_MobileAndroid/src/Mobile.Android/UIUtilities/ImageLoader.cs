/*
 * Loads image files into Android bitmaps at reduced size, corrects their orientation from the EXIF
 * tag, and encodes bitmaps as PNG or JPEG byte arrays. Both loaders decode twice. A bounds-only
 * pass fills OutWidth and OutHeight, CalculateInSampleSize turns those into a subsampling factor,
 * and a second pass decodes the pixels. RotateImageIfRequired then reads the file's EXIF
 * orientation and, through RotateImage, replaces the bitmap with a rotated copy, recycling the
 * input. Each public method catches its exceptions, logs them and returns null.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Media;
using Mobile.Util.Common.Logging;

namespace Mobile.Android.UIUtilities
{
    public class ImageLoader
    {
        public static Bitmap DecodeFromFile(string path, int maxWidth, int maxHeight)
        {
            try
            {
                // First decode with inJustDecodeBounds=true to check dimensions
                BitmapFactory.Options options = new BitmapFactory.Options
                {
                    InJustDecodeBounds = true
                };
                // With InJustDecodeBounds set, DecodeFile returns no pixels and only fills
                // options.OutWidth and OutHeight.
                BitmapFactory.DecodeFile(path, options);

                // Calculate inSampleSize
                options.InSampleSize = CalculateInSampleSize(options, maxWidth, maxHeight);

                // Decode bitmap with inSampleSize set
                options.InJustDecodeBounds = false;
                // The second decode applies the sample size. When a rotation is needed, the
                // decoded bitmap is recycled and the rotated copy is returned.
                return RotateImageIfRequired(BitmapFactory.DecodeFile(path, options), path);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to load image from file: {0}", path);
                return null;
            }
        }

        /// <summary>
        /// Scales the image so that its longer side matches the corresponding bound, keeping the
        /// aspect ratio. A null path returns null at once. Example: a 3000x4000 file with width 600
        /// and height 800 is portrait, so the ratio is 800/4000 = 0.2 and the result is 600x800.
        /// </summary>
        public async static Task<Bitmap> GetResizedBitmapAsync(string path, int width, int height)
        {
            if (path == null)
            {
                return null;
            }

            try
            {
                // First decode with inJustDecodeBounds=true to check dimensions
                BitmapFactory.Options options = new BitmapFactory.Options
                {
                    InJustDecodeBounds = true
                };
                await BitmapFactory.DecodeFileAsync(path, options);

                Decimal newHeight = height;
                Decimal newWidth = width;
                Decimal ratio;
                // Portrait images are fitted to the height; landscape and square images are fitted
                // to the width. The other bound is not checked, so a 4000x1000 image with width
                // 600 becomes 600x150.
                if (options.OutHeight > options.OutWidth)
                {
                    newHeight = height;
                    ratio = ((decimal)height / options.OutHeight);
                    newWidth = ((decimal)options.OutWidth * ratio);
                }
                else
                {
                    newWidth = width;
                    ratio = ((decimal)width / options.OutWidth);
                    newHeight = ((decimal)options.OutHeight * ratio);
                }

                // Calculate inSampleSize
                options.InSampleSize = CalculateInSampleSize(options, width, height);

                // Decode bitmap with inSampleSize set
                options.InJustDecodeBounds = false;
                var original = await BitmapFactory.DecodeFileAsync(path, options);
                // The int casts truncate the decimal sizes. The last argument turns bilinear
                // filtering off.
                var bitmap = Bitmap.CreateScaledBitmap(original, (int)newWidth, (int)newHeight, false);

                var correctedBitmap = RotateImageIfRequired(bitmap, path);
                // The decoded original is recycled once the scaled, and possibly rotated, copy
                // exists, unless it is the very object being returned.
                if (!original.Equals(correctedBitmap))
                {
                    original.Recycle();
                }

                return correctedBitmap;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to load and resize bitmap");
                return null;
            }
        }

        public static byte[] CompressToByteAry(Bitmap bitmap)
        {
            try
            {
                using (MemoryStream mem = new MemoryStream())
                {
                    // PNG is lossless, so the quality hint of 0 does not reduce image quality.
                    bitmap.Compress(Bitmap.CompressFormat.Png, 0, mem);
                    byte[] data = mem.ToArray();

                    Logger.Instance.Info("Image converted to byte[]");
                    return data;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to convert bitmap to byte[]");
                return null;
            }
        }

        public static byte[] CompressToByteAryAsJpeg(Bitmap bitmap, int quality)
        {
            try
            {
                using (MemoryStream mem = new MemoryStream())
                {
                    // quality is Android's 0–100 JPEG compression hint.
                    bitmap.Compress(Bitmap.CompressFormat.Jpeg, quality, mem);
                    byte[] data = mem.ToArray();

                    Logger.Instance.Info("Image converted to byte[]");
                    return data;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to convert bitmap as jpeg to byte[]");
                return null;
            }
        }

        /// <summary>
        /// Re-encodes the bitmap as JPEG at quality 100, 95, 90 and so on down to 5 until the
        /// output fits in maxSizeInKb kilobytes, and returns the first array that fits. Example:
        /// maxSizeInKb 200 gives a limit of 204800 bytes, so a 250000-byte result at 100 drops to
        /// 95 and tries again. If no quality down to 5 fits, the loop ends and data stays null.
        /// </summary>
        public async static Task<byte[]> CompressToByteAryWithLimitAsync(Bitmap bitmap, int maxSizeInKb)
        {
            if (bitmap == null)
            {
                return null;
            }

            try
            {
                int sizeInB = maxSizeInKb * 1024;
                byte[] data = null;

                bool completed = false;
                int quality = 100;
                int step = 5;

                while (quality > 0 && !completed)
                {
                    using (MemoryStream blob = new MemoryStream())
                    {
                        await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, quality, blob);
                        var test = blob.ToArray();

                        // continue skips completed = true, so the loop retries at the lower
                        // quality.
                        if (test != null && test.Length > sizeInB)
                        {
                            quality = quality - step;
                            continue;
                        }
                        else
                        {
                            data = test;
                        }
                        completed = true;
                    }
                }

                // The bitmap is recycled whether or not a result fit, so callers must not use it
                // afterwards. If an exception occurs, it is left unrecycled.
                bitmap.Recycle();

                return data;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Failed to compress bitmap with size limit to byte[]");
                return null;
            }
        }

        /// <summary>
        /// Returns the downsampling factor for BitmapFactory: 1 when the image fits both bounds;
        /// otherwise the shorter raw side divided by its matching bound, truncated to an int.
        /// Example: 4000x3000 with bounds 800x600 is wider than tall, giving 3000/600 = 5. 1000x300
        /// with the same bounds gives 300/600, which truncates to 0, and BitmapFactory treats that
        /// as 1.
        /// </summary>
        private static int CalculateInSampleSize(BitmapFactory.Options options, int maxWidth, int maxHeight)
        {
            // Raw height and width of image
            float height = options.OutHeight;
            float width = options.OutWidth;
            double inSampleSize = 1D;

            if (height > maxHeight || width > maxWidth)
            {
                inSampleSize = width > height
                    ? height / maxHeight
                    : width / maxWidth;
            }

            return (int)inSampleSize;
        }

        /// <summary>
        /// Reads the EXIF orientation tag, defaulting to Normal when the tag is absent. Only the
        /// three plain rotations are handled; any other value, including mirrored orientations,
        /// returns the bitmap unchanged.
        /// </summary>
        private static Bitmap RotateImageIfRequired(Bitmap img, String selectedImagePath)
        {
            ExifInterface ei = new ExifInterface(selectedImagePath);
            int orientation = ei.GetAttributeInt(ExifInterface.TagOrientation, (int)global::Android.Media.Orientation.Normal);

            switch (orientation)
            {
                case (int)global::Android.Media.Orientation.Rotate90:
                    return RotateImage(img, 90);
                case (int)global::Android.Media.Orientation.Rotate180:
                    return RotateImage(img, 180);
                case (int)global::Android.Media.Orientation.Rotate270:
                    return RotateImage(img, 270);
                default:
                    return img;
            }
        }

        /// <summary>
        /// Creates a rotated copy with filtering on and recycles the source, so the caller's
        /// reference to img can no longer be drawn.
        /// </summary>
        private static Bitmap RotateImage(Bitmap img, int degree)
        {
            Matrix matrix = new Matrix();
            matrix.PostRotate(degree);
            var rotatedImg = Bitmap.CreateBitmap(img, 0, 0, img.Width, img.Height, matrix, true);
            img.Recycle();
            return rotatedImg;
        }
    }
}
