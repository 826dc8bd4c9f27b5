/*
 * Overrides only the completion handler of RunExternal, so the base class still starts the process
 * and blocks on the shared _wait event until this handler sets it. The handler turns the process
 * output into text, tests the conditions in a fixed order and keeps the first one that holds, and
 * any other outcome sets Success to false.
 */
using System;
using Wellenor.Common;
using Wellenor.Plugins;
using System.Text.RegularExpressions;

namespace Wellenor.Plugins
{
    /// <summary>
    /// Like RunExternal, but Success also requires the process output to pass a comparison against
    /// ValueToTest.
    /// </summary>
    [Serializable()]
    public class RunExternalPlus : RunExternal
    {
        private string _valToTest;
        private CompareCondition _condition;

        public string ValueToTest
        {
            get
            {
                return this._valToTest;
            }
            set
            {
                this._valToTest = value;
            }
        }

        public CompareCondition Condition
        {
            get
            {
                return this._condition;
            }
            set
            {
                this._condition = value;
            }
        }

        /// <summary>
        /// Text comparisons ignore case. LessThan and GreaterThan parse both sides as Int64, and
        /// non-numeric text fails the action.
        /// </summary>
        protected override void ap_ProcessComplete(object sender, AProcessCompletedEventArgs e)
        {
            string Result = e.Result.ToString();
            lows.Info(Result);
            // For example, GreaterThan with output "12" and ValueToTest "5" compares 12 > 5 and
            // succeeds, while output "12 files" makes Convert.ToInt64 throw, and the catch below
            // sets Success to false.
            try
            {
                if (e.Error != null)
                {
                    lows.Info(e.Error.Message);
                    // The error check comes first, so a reported error fails the action even when
                    // the output would pass the condition.
                    Success = false;
                }
                else if (Condition == CompareCondition.Equal && Result.ToLower() == ValueToTest.ToLower())
                    Success = true;
                else if (Condition == CompareCondition.Contains && Result.ToLower().IndexOf(ValueToTest.ToLower()) > -1)
                    Success = true;
                else if (Condition == CompareCondition.NotEqual && Result.ToLower() != ValueToTest.ToLower())
                    Success = true;
                else if (Condition == CompareCondition.DoesNotContain && Result.ToLower().IndexOf(ValueToTest.ToLower()) < 0)
                    Success = true;
                else if (Condition == CompareCondition.LessThan && Convert.ToInt64(Result) <Convert.ToInt64(ValueToTest))
                    Success = true;
                else if (Condition == CompareCondition.GreaterThan && Convert.ToInt64(Result) > Convert.ToInt64(ValueToTest))
                    Success = true;
                else if (Condition == CompareCondition.RegexIsMatch && Regex.IsMatch(Result, ValueToTest, RegexOptions.IgnoreCase))
                    Success = true;
                else
                    Success = false;
            }
            catch (Exception ex)
            {
                // This also catches a null ValueToTest, whose ToLower call throws, and an invalid
                // regular expression pattern for RegexIsMatch.
                lows.Info(ex.Message);
                Success = false;
            }
            // The waiting thread must be released on every path, or Process blocks forever.
            if (_wait != null)
                _wait.Set();
        }
    }
}
