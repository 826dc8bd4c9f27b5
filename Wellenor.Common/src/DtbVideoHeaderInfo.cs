using System;
using DirectShowLib;

namespace Wellenor.Common
{
    /// <summary>
    /// The video header of a recording and whether it is ATSC content, as cached in a .vih file
    /// (XML).
    /// </summary>
    [Serializable]
    public class DtbVideoHeaderInfo
    {
        public VideoInfoHeader2 vih;
        public bool isAtsc;
    }
}
