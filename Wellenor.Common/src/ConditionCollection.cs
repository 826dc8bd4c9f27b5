/*
 * Gives an ArrayList typed Add, Remove and indexer members for Condition items.
 */
using System;
using System.Collections;

namespace Wellenor.Common
{
	[Serializable]
	public class ConditionCollection : ArrayList
	{
		public void Add(Condition o)
		{
			base.Add(o);
		}
		public void Remove(Condition o)
		{
			base.Remove(o);
		}
		/// <summary>
		/// The getter casts each element, so a non-Condition put in through the base ArrayList
		/// members throws InvalidCastException when read here.
		/// </summary>
		public new Condition this[int i]
		{
			get
			{
				return (Condition)base[i];
			}
			set
			{
				base[i] = value;
			}
		}
	}
}
