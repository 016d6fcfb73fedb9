// Part of the replacement for the AviFile library (see AviManager.cs): the one video stream of
// the file, whose frames are written uncompressed as they are added.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AviFile
{
    public class VideoStream
    {
        private const int HasIndexFlag = 0x10;  // AVIF_HASINDEX
        private const int KeyFrameFlag = 0x10;  // AVIIF_KEYFRAME
        // Where the 'movi' list's code stands: the header lists before it have fixed sizes.
        private const int MoviPosition = 220;

        private readonly BinaryWriter _writer;
        private readonly double _frameRate;
        private readonly int _width, _height;
        private readonly int _rowSize, _frameSize;
        private int _frameCount;

        internal VideoStream(Stream file, double frameRate, Bitmap firstFrame)
        {
            _writer = new BinaryWriter(file);
            _frameRate = frameRate;
            _width = firstFrame.Width;
            _height = firstFrame.Height;
            // DIB rows are padded to 4 bytes.
            _rowSize = (_width * 3 + 3) / 4 * 4;
            _frameSize = _rowSize * _height;

            // The sizes and the frame count are filled in by Complete.
            WriteHeaders(0, 0);
            AddFrame(firstFrame);
        }

        /// <summary>
        /// フレームを追加する。画素は戻る前にファイルへ書き込まれる
        /// </summary>
        /// <param name="frame">最初のフレームと同じサイズの画像</param>
        public void AddFrame(Bitmap frame)
        {
            var data = frame.LockBits(new Rectangle(0, 0, _width, _height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                WriteCode("00db");
                _writer.Write(_frameSize);
                // The bitmap's rows run top-down and the DIB's bottom-up; both hold pixels as B, G, R.
                var row = new byte[_rowSize];
                for (int y = _height - 1; y >= 0; y--)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, _width * 3);
                    _writer.Write(row);
                }
            }
            finally
            {
                frame.UnlockBits(data);
            }
            _frameCount++;
        }

        /// <summary>
        /// インデックスを書き込み、ヘッダのサイズとフレーム数を埋める
        /// </summary>
        internal void Complete()
        {
            var moviEnd = _writer.BaseStream.Position;
            WriteCode("idx1");
            _writer.Write(16 * _frameCount);
            for (int i = 0; i < _frameCount; i++)
            {
                WriteCode("00db");
                _writer.Write(KeyFrameFlag);
                // Offsets count from the 'movi' code.
                _writer.Write(4 + i * (8 + _frameSize));
                _writer.Write(_frameSize);
            }
            var end = _writer.BaseStream.Position;

            _writer.Seek(0, SeekOrigin.Begin);
            WriteHeaders((int)(end - 8), (int)(moviEnd - MoviPosition));
            _writer.Flush();
        }

        private void WriteHeaders(int riffSize, int moviSize)
        {
            WriteCode("RIFF");
            _writer.Write(riffSize);
            WriteCode("AVI ");

            WriteCode("LIST");
            _writer.Write(192);
            WriteCode("hdrl");

            // Main header
            WriteCode("avih");
            _writer.Write(56);
            _writer.Write((int)Math.Round(1000000 / _frameRate)); // microseconds a frame
            _writer.Write((int)Math.Ceiling(_frameSize * _frameRate)); // bytes a second
            _writer.Write(0); // padding granularity
            _writer.Write(HasIndexFlag);
            _writer.Write(_frameCount);
            _writer.Write(0); // initial frames
            _writer.Write(1); // streams
            _writer.Write(_frameSize); // suggested buffer size
            _writer.Write(_width);
            _writer.Write(_height);
            _writer.Write(new byte[16]); // reserved

            WriteCode("LIST");
            _writer.Write(116);
            WriteCode("strl");

            // Stream header: the rate is rate / scale frames a second.
            WriteCode("strh");
            _writer.Write(56);
            WriteCode("vids");
            WriteCode("DIB ");
            _writer.Write(0); // flags
            _writer.Write((short)0); // priority
            _writer.Write((short)0); // language
            _writer.Write(0); // initial frames
            _writer.Write(1000); // scale
            _writer.Write((int)Math.Round(_frameRate * 1000)); // rate
            _writer.Write(0); // start
            _writer.Write(_frameCount); // length
            _writer.Write(_frameSize); // suggested buffer size
            _writer.Write(-1); // quality: default
            _writer.Write(0); // sample size: varies
            _writer.Write((short)0); // frame rectangle: left, top, right, bottom
            _writer.Write((short)0);
            _writer.Write((short)_width);
            _writer.Write((short)_height);

            // Stream format: BITMAPINFOHEADER, 24-bit BI_RGB, a positive height meaning bottom-up rows.
            WriteCode("strf");
            _writer.Write(40);
            _writer.Write(40);
            _writer.Write(_width);
            _writer.Write(_height);
            _writer.Write((short)1); // planes
            _writer.Write((short)24); // bits a pixel
            _writer.Write(0); // BI_RGB
            _writer.Write(_frameSize);
            _writer.Write(new byte[16]); // resolution and colour table counts

            WriteCode("LIST");
            _writer.Write(moviSize);
            WriteCode("movi");
        }

        private void WriteCode(string code)
        {
            _writer.Write(Encoding.ASCII.GetBytes(code));
        }
    }
}
