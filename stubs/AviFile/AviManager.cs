// Replacement for the AviFile library (a wrapper of Windows' AVI functions), which no package
// registry serves: it writes a new RIFF AVI file with one video stream whose frames are stored
// uncompressed, as 24-bit bottom-up DIBs. AddVideoStream's isCompressed (a codec choice on Windows)
// is taken and not used, and an existing file is not opened.
using System;
using System.Drawing;
using System.IO;

namespace AviFile
{
    public class AviManager
    {
        private readonly FileStream _file;
        private VideoStream _stream;

        /// <summary>
        /// aviファイルを作成する
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="open">falseで新しいファイルを作成する。trueは対応しない</param>
        public AviManager(string fileName, bool open)
        {
            if (open)
                throw new NotSupportedException("Only new AVI files are written.");

            _file = new FileStream(fileName, FileMode.Create);
        }

        /// <summary>
        /// 動画ストリームを追加し、最初のフレームを書き込む
        /// </summary>
        /// <param name="isCompressed">使わない。フレームは非圧縮で保存される</param>
        /// <param name="frameRate">1秒あたりのフレーム数</param>
        /// <param name="firstFrame">フレームサイズはこの画像から取る</param>
        public VideoStream AddVideoStream(bool isCompressed, double frameRate, Bitmap firstFrame)
        {
            _stream = new VideoStream(_file, frameRate, firstFrame);
            return _stream;
        }

        /// <summary>
        /// ヘッダとインデックスを書き込み、ファイルを閉じる
        /// </summary>
        public void Close()
        {
            _stream?.Complete();
            _file.Close();
        }
    }
}
