/*
 * Carries one span of a recording: its file and its start and stop times in seconds. The
 * properties only store what they are given; nothing checks that StopPosition follows
 * StartPosition or that File is set.
 */
using System;
using System.IO;

namespace Wellenor.Common
{
    /// <summary>
    /// A part of a recording, from StartPosition to StopPosition, both in seconds.
    /// </summary>
    [Serializable]
    public class VideoSpan
    {
        private FileInfo _file;
        private double _startPosition;
        private double _stopPosition;

        public VideoSpan()
        {
        }

        public FileInfo File
        {
            get { return _file; }
            set { _file = value; }
        }

        public double StartPosition
        {
            get { return _startPosition; }
            set { _startPosition = value; }
        }

        public double StopPosition
        {
            get { return _stopPosition; }
            set { _stopPosition = value; }
        }
    }
}
