/*
 * Abstract pConverter only passes both constructor forms through to Common.FileConverter.
 */
namespace Wellenor.Plugins
{
	public abstract class pConverter : Common.FileConverter
	{
		public pConverter(string inputFile, string outputFile) : base(inputFile, outputFile)
		{
		}

		public pConverter() : base()
		{
		}
	}
}
