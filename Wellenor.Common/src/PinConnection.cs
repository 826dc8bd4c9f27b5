/*
 * Holds the output and input pin names of one join made by Connect; ConnectWithXML writes them as
 * srcpin and destpin.
 */
namespace Wellenor.Common
{
	public class PinConnection
	{
		public string SourcePinName ="";
		public string DestinationPinName = "";
		public PinConnection(string sSourcePinName, string sDetinationPinName)
		{
			DestinationPinName = sDetinationPinName;
			SourcePinName = sSourcePinName;
		}
	}
}
