/*
 * Downloads images over one shared HttpClient and turns a bitmap into a round portrait inside a
 * colored ring. The download blocks its caller and turns any failure into null. The portrait step
 * accepts that null and returns null too, so the two can be chained without checks.
 */
using System;
using System.Net.Http;
using Android.Graphics;
using Mobile.Util.Common.Logging;

namespace Mobile.Android.UIUtilities
{
    // Pictures from the server (organization logo, doctor photo) and the round portrait with a border.
    public static class ImageUtil
    {
        /// <summary>
        /// One client for all downloads, so connections are reused. Each request waits at most 30
        /// seconds.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        // Blocking download; callers run it off the UI thread. Null when the picture can't be had.
        public static Bitmap GetImageBitmapFromUrl(string url)
        {
            try
            {
                // Blocks on the async call. On the UI thread this would freeze the screen for up
                // to the 30-second timeout.
                byte[] bytes = _http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                // An empty body gives null. DecodeByteArray also returns null for bytes that are
                // not an image.
                return bytes.Length == 0 ? null : BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Image download failed: " + url);
                return null;
            }
        }

        public static Bitmap GetCircularBitmapWithBorder(Bitmap bitmap, int borderWidth, Color borderColor)
        {
            if (bitmap == null)
            {
                return null;
            }
            int size = Math.Min(bitmap.Width, bitmap.Height);
            // Crops the centered square. For 300×200 the size is 200, taken from x 50, y 0.
            var square = Bitmap.CreateBitmap(bitmap, (bitmap.Width - size) / 2, (bitmap.Height - size) / 2, size, size, null, true);
            // With a 200-pixel square and a 4-pixel border, the output is 208 pixels wide and the
            // center is at 104.
            int outSize = size + 2 * borderWidth;
            float center = outSize / 2f;
            var output = Bitmap.CreateBitmap(outSize, outSize, Bitmap.Config.Argb8888);
            var canvas = new Canvas(output);

            var border = new Paint(PaintFlags.AntiAlias) { Color = borderColor };
            // The border color fills the whole output circle, radius 104 in the example. The
            // picture is drawn over it, leaving a ring the width of the border.
            canvas.DrawCircle(center, center, center, border);

            var picture = new Paint(PaintFlags.AntiAlias);
            var shader = new BitmapShader(square, Shader.TileMode.Clamp, Shader.TileMode.Clamp);
            var shift = new Matrix();
            shift.SetTranslate(borderWidth, borderWidth);
            // The shader is moved by the border width, so the square lies from 4 to 204 and is
            // centered under the inner circle of radius 100.
            shader.SetLocalMatrix(shift);
            picture.SetShader(shader);
            canvas.DrawCircle(center, center, size / 2f, picture);
            return output;
        }
    }
}
