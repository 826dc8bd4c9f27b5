/*
 * Defines one metadata test: a tag name, a CompareCondition operator and a value.
 * ConditionDefinition groups these tests, and ConsoleBase evaluates them through
 * lows.TestConditions. ToString renders the test as readable text.
 */
using System;
using System.Xml.Serialization;

namespace Wellenor.Common
{
	public enum CompareCondition
	{
		Contains,
		Equal,
		NotEqual,
		DoesNotContain,
		LessThan,
		GreaterThan,
		RegexIsMatch
	}

	[Serializable]
	public class Condition
	{
		private string _metaTag;
		private CompareCondition _operator;
		private object _compareVal;

		public string MetaTag
		{
			get
			{
				return _metaTag;
			}
			set
			{
				_metaTag = value;
			}
		}
		public CompareCondition Operator
		{
			get
			{
				return _operator;
			}
			set
			{
				_operator = value;
			}
		}
		public object CompareValue
		{
			get
			{
				return _compareVal;
			}
			set
			{
				_compareVal = value;
			}
		}

		public Condition(string MetaTag, CompareCondition Operator, object CompareValue)
		{
			this.MetaTag = MetaTag;
			this.Operator = Operator;
			this.CompareValue = CompareValue;
		}

		/// <summary>
		/// XmlSerializer needs a public parameterless constructor to rebuild conditions from XML.
		/// </summary>
		public Condition()
		{
		}

		public override string ToString()
		{
			string cond = string.Empty;
			// Only four operators get custom text; the rest show their enum name. For example,
			// ("Title", LessThan, 5) renders as "Title" LessThan "5", and ("Title", Equal, "News")
			// renders as "Title" = "News".
			switch (Operator)
			{
				case CompareCondition.Equal:
					cond = "=";
					break;
				case CompareCondition.NotEqual:
					cond = "!=";
					break;
				case CompareCondition.Contains:
					cond = "Contains";
					break;
				case CompareCondition.DoesNotContain:
					cond = "Does Not Contain";
					break;
				default:
					cond = Enum.GetName(typeof(CompareCondition), Operator);
					break;
			}
			// A null CompareValue is formatted as an empty string, which gives "" in the quotes.
			return string.Format("\"{0}\" {1} \"{2}\"", MetaTag, cond, CompareValue);
		}
	}
}
