using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows;
using System.IO;
using System.Windows.Media;

namespace Example02_Transform
{
    public static class CanvasExtension
    {
        /// <summary>
        /// canvasを画像で出力する
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="path"></param>
        /// <param name="encoder">エンコーダを指定しない場合、pngに設定される</param>
        public static void SaveImage(this Canvas canvas, string path, BitmapEncoder encoder = null)
        {
            // The capture uses the canvas's current rendered size, so the window's layout decides
            // the video frame size; a zero size is not guarded against.
            Size size = new Size(canvas.ActualWidth, canvas.ActualHeight);
            // Measure and arrange the surface. 
            canvas.Measure(size);
            // Arranging at the origin keeps the render from being shifted by the canvas's offset
            // inside the window.
            canvas.Arrange(new Rect(size));

            // Create a render bitmap to capture the canvas.
            var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96d, 96d, PixelFormats.Pbgra32);
            bitmap.Render(canvas);

            // Create a file stream for bitmap file.
            using (var fs = new FileStream(path, FileMode.Create))
            {
                // PNG is the default encoder. An encoder that is passed in gains a frame on each
                // call, so it should be used only once.
                encoder = encoder ?? new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(fs);
            }
        }
    }
}
