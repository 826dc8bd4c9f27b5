/*
 * Keeps ConditionDefinitions sorted by Ordinal ascending by re-sorting the ArrayList after every
 * typed Add or Remove, so enumeration visits them in evaluation order.
 */
using System;
using System.Collections;
using System.Xml.Serialization;

namespace Wellenor.Common
{
	public class ConditionProfiles : ArrayList
	{
		public void Add(ConditionDefinition o)
		{
			base.Add(o);
			this.Sort();
		}
		public void Remove(ConditionDefinition o)
		{
			base.Remove(o);
			this.Sort();
		}
		public new ConditionDefinition this[int i]
		{
			get
			{
				return (ConditionDefinition)base[i];
			}
			// Assigning through the indexer, or changing an item's Ordinal after it was added,
			// does not re-sort the list.
			set
			{
				base[i] = value;
			}
		}
	}
}
