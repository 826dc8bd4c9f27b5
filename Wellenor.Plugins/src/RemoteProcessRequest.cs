/*
 * Submits the input and output paths from the context, with a profile name, to a remote service at
 * Host:Port through RemoteServicesClient. It does not wait for the remote processing, so Success
 * true means only that ProcessFile returned without throwing. Any exception, including a failed
 * connection or a missing context value, is logged and sets Success false.
 */
using System;

using Wellenor.Common;
using babgVant.DvrmsToolbox.Shared;

namespace Wellenor.Plugins
{
    [Serializable]
	public class RemoteProcessRequest : BaseAction
	{
        #region	Configuration

        /// <summary>
        /// Port and TimeOut are exposed as strings and parsed with Convert.ToInt32, so a
        /// non-numeric value throws in the setter.
        /// </summary>
        private int _port = 9199;
        [PluginConfigure("Port", ConfigType.String)]
        public string Port
        {
            get { return _port.ToString(); }
            set { _port = Convert.ToInt32(value); }
        }

        private string _host = string.Empty;
        [PluginConfigure("Host", ConfigType.String)]
        public string Host
        {
            get { return _host; }
            set { _host = value; }
        }

        private string _inputFile = "InputFile";
        [PluginConfigure("Input File", ConfigType.ContextInput)]
        public string InputFile
        {
            get { return _inputFile; }
            set { _inputFile = value; }
        }

        private string _outputFile = "OutputFile";
        [PluginConfigure("Output File", ConfigType.ContextInput)]
        public string OutputFile
        {
            get { return _outputFile; }
            set { _outputFile = value; }
        }

        private string _remoteProfile = string.Empty;
        [PluginConfigure("RemoteProfile", ConfigType.String)]
        public string RemoteProfile
        {
            get { return _remoteProfile; }
            set { _remoteProfile = value; }
        }

        private int _timeout = 30;
        [PluginConfigure("Time Out", ConfigType.String)]
        public string TimeOut
        {
            get { return _timeout.ToString(); }
            set { _timeout = Convert.ToInt32(value); }
        }
        #endregion


        protected override string GetDescription()
		{
			return "Process a file Remotely";
		}

		public override void Process()
		{
			try
			{
            // The client is created, used for one request and disposed, all inside the try, so a
            // failure while connecting is handled like a failed submit.
            using(RemoteServicesClient client = new RemoteServicesClient(Host, _port, false, _timeout))
            {
                // A null context value makes ToString throw, which ends in the catch with Success
                // false.
                string inFile = Context[InputFile].ToString();
                string outFile = Context[OutputFile].ToString();

                lows.Info("Submit {0} - {1} - {2}", inFile, outFile, RemoteProfile);
                client.ProcessFile(inFile, outFile, RemoteProfile);

                lows.Info("Request submitted");

                base.Success = true;
            }
			}
			catch (Exception exc)
			{
				base.Success = false;
				lows.Info("Failed to submit remote process request: {0}",exc.Message);
			}
		}

	}
}
