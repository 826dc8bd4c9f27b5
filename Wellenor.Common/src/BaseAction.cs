using System;
using System.Collections;
using System.Reflection;
using System.IO;
using System.ComponentModel;

namespace Wellenor.Common
{
	/// <summary>
	/// Base class for action
	/// </summary>
	[Serializable]
	public abstract class BaseAction : IComparable
	{
		private int _ordinal;
		private bool _continueFail = false;
		private bool _success = false;
		
		public Hashtable Context;

		/// <summary>
		/// Runs the step's work on a background thread. It must set Success to true or the list
		/// treats the step as failed.
		/// </summary>
		public abstract void Process();

		/// <summary>
		/// Starts false, so a step that returns or throws without setting it counts as a failure.
		/// </summary>
		protected internal bool Success 
		{
			get 
			{
				return _success;
			}
			set
			{
				_success = value;
			}
		}

		/// <summary>
		/// A single Settings instance is shared by every action through this static field.
		/// </summary>
		protected static Settings mySettings = new Settings();


		protected virtual string ActionName
		{
			get {return this.GetType().Name;}
		}
		/// <summary>
		/// The position of the step within its list. CompareTo sorts by this value, so lower
		/// ordinals run first.
		/// </summary>
		[PluginConfigure(ConfigType.Hide)]
		public int Ordinal
		{
			get
			{
				return _ordinal;
			}
			set
			{
				_ordinal = value;
			}
		}
		/// <summary>
		/// When true, the list still runs the later steps after this one fails or times out.
		/// </summary>
		public bool ContinueOnFail
		{
			get {return _continueFail;}
			set {_continueFail = value;}
		}

		[Obsolete("Use BaseSetting.ValidateDvrmsFile instead")]
		public static bool ValidateDvrmsFile(string filePath)
		{
			return BaseSettings.ValidateDvrmsFile(filePath, true);
		}

		[Obsolete("Use BaseSetting.ValidateSbeFile instead")]
		public static bool ValidateSbeFile(string filePath)
		{
			return BaseSettings.ValidateSbeFile(filePath, true);
		}

		/// <summary>
		/// Returns false if Context has no usable OutputFile or its directory does not exist. Any
		/// exception is logged and also returns false.
		/// </summary>
		protected virtual bool ValidateOutputPath()
		{
			try
			{
				lows.Info("ValidateOutputPath");
				string oFile = (string)Context["OutputFile"];
				lows.Info("OutputFile = {0}", oFile);
				if (!Directory.Exists(Path.GetDirectoryName(oFile)))
				{
					lows.Info("Directory {0} does not exist", Path.GetDirectoryName(oFile));
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				lows.Info(e.Message);
				return false;
			}

		}

		protected virtual string GetDescription()
		{
			return this.GetType().AssemblyQualifiedName;
		}

		#region IComparable Members

		/// <summary>
		/// Comparing with anything but a BaseAction throws, so a list must hold only actions before
		/// it is sorted.
		/// </summary>
		public int CompareTo(object obj)
		{
			if(obj is BaseAction)
			{
				BaseAction temp = (BaseAction)obj;
				return this.Ordinal.CompareTo(temp.Ordinal);
			}
			throw new ArgumentException("object is not a BaseAction");
		}

		#endregion

		public override string ToString()
		{
			return GetDescription();
		}

		/// <summary>
		/// Create a new instance of a BaseAction sub-class using 
		/// the specified type.
		/// </summary>
		/// <param name="PluginType">Plugin type in the format "plugin, assembly"</param>
		/// <param name="Ordinal">Ordinal value to be set in the new plugin</param>
		/// <returns>New BaseAction sub-class instance</returns>
		public static BaseAction CreateNew(string PluginType, int Ordinal)
		{

			try
			{
				// Isolate the type from the assembly
				int commaPosn = PluginType.IndexOf(',');
				string fullName = PluginType.Substring(0,commaPosn);
				string assemblyName = PluginType.Substring(commaPosn+2);

				Assembly assem = Assembly.Load(assemblyName);
				// CreateInstance returns null for an unknown type name, so the next line throws
				// and the error is wrapped.
				BaseAction act = (BaseAction)assem.CreateInstance(fullName);
				act.Ordinal = Ordinal;
				return act;
			}
			catch (Exception e)
			{
				throw (new Exception("Could not Create new type.", e));
			}
		}

		#region Helper Methods

		/// <summary>
		/// Change the extension of a file to something
		/// </summary>
		/// <param name="inFileName">input filename</param>
		/// <param name="newExtension">new extension - do not include period</param>
		/// <param name="retPath">return the path</param>
		/// <returns>the adjusted name</returns>
		public static string ChangeFileExtension(string inFileName, string newExtension, bool retPath)
		{
			return BaseSettings.ChangeFileExtension(inFileName, newExtension, retPath);
		}

		/// <summary>
		/// Changes a file extension and returns the full path.
		/// </summary>
		public static string ChangeFileExtension(string inFileName, string newExtension)
		{
			return BaseSettings.ChangeFileExtension(inFileName, newExtension);
		}

		/// <summary>
		/// Appends text to the filename just BEFORE the extension
		/// </summary>
		/// <param name="inFileName">Source file name - can also be just a filename with no path or extension</param>
		/// <param name="textToAppend">text to append</param>
		/// <param name="retPath">true to return full path, false to return just filename</param>
		public static string AppendToFileName(string inFileName, string textToAppend, bool retPath)
		{
			return BaseSettings.AppendToFileName(inFileName, textToAppend, retPath);
		}

		/// <summary>
		/// Appends text to the filename just before the extension and
		/// returns the full path.
		/// </summary>
		/// <param name="inFileName">Source file name - can also be just a filename with no path or extension</param>
		/// <param name="textToAppend">text to append</param>
		public static string AppendToFileName(string inFileName, string textToAppend)
		{
			return BaseSettings.AppendToFileName(inFileName, textToAppend);
		}

		/// <summary>
		/// Starts a program, or opens a document, through the shell.
		/// </summary>
		public static void ShellEx(string fileName, string arguments)
		{
			System.Diagnostics.Process.Start(fileName, arguments);
		}

		#endregion

		protected void act_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Context must hold a bool "HideProgress", or the cast throws.
			if (!(bool)Context["HideProgress"])
				lows.Info(string.Format("{0}%",e.ProgressPercentage));
		}
	}
}
