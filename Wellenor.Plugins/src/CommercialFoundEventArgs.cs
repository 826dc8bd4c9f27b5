/*
 * This event data holds the collection of commercials found, kept as passed in.
 */
using System;

namespace Wellenor.Plugins
{
    public class CommercialFoundEventArgs : EventArgs
    {
        public CommercialCollection FoundCommercials;

        public CommercialFoundEventArgs(CommercialCollection fc)
        {
            FoundCommercials = fc;
        }
    }
}
