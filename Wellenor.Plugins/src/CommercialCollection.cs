/*
 * This is an ArrayList whose Add, Remove and indexer take and return Commercial, so callers avoid
 * casts.
 */
using System;
using System.Collections;

namespace Wellenor.Plugins
{
    [Serializable]
    public class CommercialCollection : ArrayList
    {
        public void Add(Commercial o)
        {
            base.Add(o);
        }

        public void Remove(Commercial o)
        {
            base.Remove(o);
        }

        /// <summary>
        /// The getter casts, so a non-Commercial item stored through base ArrayList members makes
        /// it throw.
        /// </summary>
        public new Commercial this[int i]
        {
            get { return (Commercial)base[i]; }
            set { base[i] = value; }
        }
    }
}
