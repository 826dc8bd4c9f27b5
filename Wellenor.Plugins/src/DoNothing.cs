/*
 * Placeholder step: its description is fixed text, and Process only marks itself successful
 * without touching Context.
 */
using System;
using System.Xml.Serialization;


namespace Wellenor.Plugins
{
    [Serializable]
    public class DoNothing : Wellenor.Common.BaseAction
    {

        protected override string GetDescription()
        {
            return "Do Nothing";
        }
        public override void Process()
        {

            this.Success = true;
        }
    }
}
