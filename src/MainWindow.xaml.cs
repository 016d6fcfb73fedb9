/*
 * Draws a 40x40 ellipse, half blue and half red, on cvs1 and drives its rotation, scale and
 * translation with five animation clocks that are created stopped. The Start and Stop buttons
 * begin or stop all five clocks together. The AVI button asks for a file path, then steps every
 * clock through one full cycle frame by frame. Each frame is rendered to a temporary PNG through
 * SaveImage and appended to a video stream, and the clocks are stopped at the end. The clocks are
 * shared fields set up in InitializeWindow, so the constructor must run it before any button
 * handler uses them.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Example02_Transform
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Length in seconds of one pass of each animation; scale and translation also play back in
        /// reverse, so their full cycle takes twice this.
        /// </summary>
        private const double TIME = 3; // 3秒

        /// <summary>
        /// Fields so the button handlers and the AVI export can all reach the same clocks that
        /// InitializeWindow attached to the transforms.
        /// </summary>
        private AnimationClock _clockRot;
        private AnimationClock _clockScX, _clockScY;
        private AnimationClock _clockTrX, _clockTrY;

        public MainWindow()
        {
            InitializeComponent();

            InitializeWindow();
        }

        private void btnAvi_Click(object sender, RoutedEventArgs e)
        {
            string path = GetAviFilePath();

            // An empty path means the dialog was cancelled, so no file is written and no message
            // is shown.
            if (0 < path.Length)
            {
                SaveAsAvi(path);

                MessageBox.Show("OK");
            }
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            _clockRot.Controller.Begin();
            _clockScX.Controller.Begin();
            _clockScY.Controller.Begin();
            _clockTrX.Controller.Begin();
            _clockTrY.Controller.Begin();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            _clockRot.Controller.Stop();
            _clockScX.Controller.Stop();
            _clockScY.Controller.Stop();
            _clockTrX.Controller.Stop();
            _clockTrY.Controller.Stop();
        }

        /// <summary>
        /// aviファイル保存先、ファイル名を取得する
        /// </summary>
        /// <returns></returns>
        private string GetAviFilePath()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog();

            dialog.Filter = "aviファイル|*.avi;*.avi";

            // Stays empty when the dialog is cancelled or closed, which is what btnAvi_Click tests
            // for.
            var ans = string.Empty;

            if (dialog.ShowDialog() == true)
            {
                ans = dialog.FileName;
            }

            return ans;
        }

        private void InitializeWindow()
        {
            var ellipse = new Ellipse() { Width = 40, Height = 40 };
            Canvas.SetLeft(ellipse, 0);
            Canvas.SetTop(ellipse, 0);

            var stops = new GradientStopCollection 
            {
                new GradientStop(Colors.Blue, 0.5),
                new GradientStop(Colors.Red, 0.5),
            };
            ellipse.Fill = new LinearGradientBrush(stops);

            cvs1.Children.Add(ellipse);

            // 変換をセット
            TransformGroup transGroup = new TransformGroup();
            // The group applies its children in the order they are added: rotate about the ellipse
            // centre (20,20), then scale, then translate, so the movement itself is not rotated or
            // scaled.
            ellipse.RenderTransform = transGroup;

            // 回転クロック作成
            RotateTransform rotTrans = new RotateTransform(0, 20, 20);
            transGroup.Children.Add(rotTrans);
            var doubleAnimation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(TIME)));
            doubleAnimation.RepeatBehavior = RepeatBehavior.Forever;
            _clockRot = doubleAnimation.CreateClock();
            rotTrans.ApplyAnimationClock(RotateTransform.AngleProperty, _clockRot);
            // Stopped right after being applied so the ellipse stays still until Start is clicked.
            _clockRot.Controller.Stop();

            // 拡大・収縮クロック作成
            ScaleTransform scaleTrans = new ScaleTransform();
            transGroup.Children.Add(scaleTrans);
            doubleAnimation = new DoubleAnimation(1, 2, new Duration(TimeSpan.FromSeconds(TIME)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            // ScaleX and ScaleY each get their own clock from the same animation, so both grow
            // from 1 to 2 and back in step.
            _clockScX = doubleAnimation.CreateClock();
            scaleTrans.ApplyAnimationClock(ScaleTransform.ScaleXProperty, _clockScX);
            _clockScX.Controller.Stop();
            _clockScY = doubleAnimation.CreateClock();
            scaleTrans.ApplyAnimationClock(ScaleTransform.ScaleYProperty, _clockScY);
            _clockScY.Controller.Stop();

            // 移動クロックを作る
            TranslateTransform tlTrans = new TranslateTransform();
            transGroup.Children.Add(tlTrans);

            doubleAnimation = new DoubleAnimation(0, 400, new Duration(TimeSpan.FromSeconds(TIME)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            _clockTrX = doubleAnimation.CreateClock();
            tlTrans.ApplyAnimationClock(TranslateTransform.XProperty, _clockTrX);
            _clockTrX.Controller.Stop();

            doubleAnimation = new DoubleAnimation(0, 180, new Duration(TimeSpan.FromSeconds(TIME)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            _clockTrY = doubleAnimation.CreateClock();
            tlTrans.ApplyAnimationClock(TranslateTransform.YProperty, _clockTrY);
            _clockTrY.Controller.Stop();
        }

        private void SaveAsAvi(string filepath)
        {
            // fps:48
            int fps = 48;
            // アニメーション部分(往復)の時刻
            var numOfFrame = fps * (int)(TIME * 2);
            // With 48 fps and TIME 3, numOfFrame is 48 * 6 = 288, and the times run 0, 1/48, ...,
            // 287/48 (about 5.98 s), which is one forward-and-back cycle without repeating the
            // start pose.
            var times = Enumerable.Range(0, numOfFrame).Select(t => (double)t / fps);

            // aviファイルの作成
            var aviManager = new AviFile.AviManager(filepath, false);
            // Left null until the first frame, because AddVideoStream needs a bitmap to create the
            // stream; later frames are appended with AddFrame.
            AviFile.VideoStream aviStream = null;
            // A relative path in the current working directory, overwritten on every frame and
            // deleted after the loop.
            var canvasFilePath = "frame.png";
            foreach (var time in times)
            {
                // Seeking from BeginTime puts each clock at exactly `time`, whatever state it was
                // left in, so the frame shows a set pose.
                _clockRot.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(time), TimeSeekOrigin.BeginTime);
                _clockScX.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(time), TimeSeekOrigin.BeginTime);
                _clockScY.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(time), TimeSeekOrigin.BeginTime);
                _clockTrX.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(time), TimeSeekOrigin.BeginTime);
                _clockTrY.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(time), TimeSeekOrigin.BeginTime);

                cvs1.UpdateLayout(); // renderが不完全な場合があるため

                // canvasを画像出力
                cvs1.SaveImage(canvasFilePath);

                // Read back as a System.Drawing bitmap because that is the type the AVI stream
                // takes; it is disposed every pass so the PNG file is free to be overwritten.
                var nbmp = new System.Drawing.Bitmap(canvasFilePath);

                if (aviStream == null)
                    aviStream = aviManager.AddVideoStream(true, fps, nbmp);
                else
                    aviStream.AddFrame(nbmp);

                nbmp.Dispose();
            }

            // aviの解放
            aviManager.Close();

            // 以下アニメーションのパウス
            _clockRot.Controller.Stop();
            _clockScX.Controller.Stop();
            _clockScY.Controller.Stop();
            _clockTrX.Controller.Stop();
            _clockTrY.Controller.Stop();

            // Removes the temporary PNG once all frames have been written.
            System.IO.File.Delete(canvasFilePath);
        }
    }
}
