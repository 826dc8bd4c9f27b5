using System;
using System.Collections;

namespace Wellenor.Common
{
    /// <summary>
    /// The spans to join, in the order they are joined.
    /// </summary>
    [Serializable]
    public class VideoSpanCollection : CollectionBase
    {
        public int Add(VideoSpan span)
        {
            return List.Add(span);
        }

        public void Insert(int index, VideoSpan span)
        {
            List.Insert(index, span);
        }
    }
}
