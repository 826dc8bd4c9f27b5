/*
 * Groups Conditions under one And/Or operator and links a match to an action profile by
 * ProfileName. Ordinal sets the position in ConditionProfiles, which ConsoleBase walks in order,
 * and ContinueOnMatch says whether later definitions are still tested after a match.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Wellenor.Common
{
	public enum CompareOperator
	{
		And,
		Or
	}

	[Serializable]
	public class ConditionDefinition : IComparable
	{
		private string _Description;
		private string _Name;
		private int _Ordinal;
		private ConditionCollection _cc;
		private string _ProfileName;
		private bool _continueOnMatch;
		private CompareOperator _co;

		public CompareOperator Operator
		{
			get
			{
				return _co;
			}
			set
			{
				_co = value;
			}
		}
		public string ProfileName
		{
			get
			{
				return _ProfileName;
			}
			set
			{
				_ProfileName = value;
			}
		}
		/// <summary>
		/// Serialized under the XML element name "ConditionCollection" and hidden from editor
		/// member lists. Add, Remove and the indexer below forward to this same collection.
		/// </summary>
		[XmlArray("ConditionCollection"), EditorBrowsable(EditorBrowsableState.Never)]
		public ConditionCollection CC
		{
			get
			{
				return _cc;
			}
			set
			{
				_cc = value;
			}
		}
		public string Name
		{
			get
			{
				return _Name;
			}
			set
			{
				_Name = value;
			}
		}
		public int Ordinal
		{
			get
			{
				return _Ordinal;
			}
			set
			{
				_Ordinal = value;
			}
		}
		public string Description
		{
			get
			{
				return _Description;
			}
			set
			{
				_Description = value;
			}
		}
		public bool ContinueOnMatch
		{
			get
			{
				return _continueOnMatch;
			}
			set
			{
				_continueOnMatch = value;
			}
		}
		public void Add(Condition o)
		{
			_cc.Add(o);
		}
		public void Remove(Condition o)
		{
			_cc.Remove(o);
		}
		public Condition this[int i]
		{
			get
			{
				return _cc[i];
			}
			set
			{
				_cc[i] = value;
			}
		}
		/// <summary>
		/// Each new definition starts with a fresh GUID string as its Name, so unsaved definitions
		/// never share a name. A deserialized Name replaces it.
		/// </summary>
		public ConditionDefinition()
		{
			_cc = new ConditionCollection();
			Guid uuid = Guid.NewGuid();
			_Name = uuid.ToString();
		}
		/// <summary>
		/// Returns Description, which stays null until it is set.
		/// </summary>
		public override string ToString()
		{
			return this.Description;
		}

		/// <summary>
		/// Sorts by Ordinal ascending. For example, ordinals 3, 1, 2 sort to 1, 2, 3. Equal
		/// ordinals compare as 0, so their relative order after ArrayList.Sort is not fixed. Any
		/// other object, including null, throws ArgumentException.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj is ConditionDefinition)
			{
				ConditionDefinition cd = (ConditionDefinition)obj;
				return this.Ordinal.CompareTo(cd.Ordinal);
			}
			throw new ArgumentException("object is not a ConditionDefinition");
		}
	}
}
