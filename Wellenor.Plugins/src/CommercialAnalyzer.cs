/*
 * Wraps three commercial detectors behind one object: the ShowAnalyzerLib COM engine, the native
 * ShowAnalyzer.dll, or the external comskip.exe program. The constructor probes them against the
 * requested preference and records the chosen engine in usedSA, and every later call branches on
 * that value. AnalyzeFile, called directly or through AnalyzeAsync on a delegate thread, runs the
 * chosen engine. Meanwhile a timer or a polling loop reports progress and raises CommercialFound
 * whenever the list of found breaks grows. GetFoundCommercials reads the results afterwards, and
 * Dispose releases the native handle created for the DLL path.
 */
#region Using Directives
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Win32;
using babgVant.DvrmsToolbox.Shared.Win32Process;
using Wellenor.Common;
#endregion

namespace Wellenor.Plugins
{
	/// <summary>
	/// Instances can hold a native analyzer handle in saPtr, which only Dispose destroys once the
	/// constructor has finished.
	/// </summary>
	[Serializable()]
	public class CommercialAnalyzer : IDisposable
	{
		#region Event Definition
		/// <summary>
		/// The add and remove accessors are Synchronized, so they lock on the instance and
		/// concurrent subscriptions from different threads do not drop each other's handlers.
		/// </summary>
		public event AnalyzerCompletedEventHandler Complete
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
				add
			{
				this.AnalyzerCompleted += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
				remove
			{
				this.AnalyzerCompleted -= value;
			}
		}
		public event AnalyzerProgressEventHandler Progress
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
				add
			{
				this.AnalyzerProgress += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
				remove
			{
				this.AnalyzerProgress -= value;
			}
		}
		public event AnalyzerFoundCommercial CommercialFound
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
				add
			{
				this.OnCommercialsFound += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
				remove
			{
				this.OnCommercialsFound -= value;
			}
		}
		private AnalyzerCompletedEventHandler AnalyzerCompleted;
		private AnalyzerProgressEventHandler AnalyzerProgress;
		private AnalyzerFoundCommercial OnCommercialsFound;
		#endregion
		/// <summary>
		/// Set by CancelAsync and read on the progress timer thread; volatile so the timer sees the
		/// change without a lock. Only the DLL path acts on it.
		/// </summary>
		private volatile bool _cancellationPending;
		private volatile bool _asyncRunning;
		/// <summary>
		/// Becomes true once OnAnalyzerComplete runs, and stops HandleProgressUpdate from polling
		/// the native handle afterwards.
		/// </summary>
		protected volatile bool _complete;
		/// <summary>
		/// Milliseconds, used both as the timer period and as the sleep between COM status polls,
		/// so 5000 means one poll every five seconds.
		/// </summary>
		private int _pollFrequency = 5000;
		/// <summary>
		/// Handle from CreateShowAnalyzer; IntPtr.Zero means the DLL path is not in use or the
		/// handle has been destroyed.
		/// </summary>
		private IntPtr saPtr = IntPtr.Zero;
		private string _fileToAnalyze;
		private string _comskipArgs = string.Empty;
		private Hashtable _context;
		private AnalyzerPreference usedSA;
		private delegate int AnalyzeHandler();
		private bool disposed;
		/// <summary>
		/// Count of breaks last announced. CommercialFound fires only when a poll returns more than
		/// this, so a poll with the same or a smaller count raises nothing.
		/// </summary>
		private volatile int numCommFound;
		private ShowAnalyzerLib.ShowAnalyzerClass sav1;
		private Settings bs = new Settings();
		/// <summary>
		/// Job id filled in by sav1.AnalyzeFile and passed to every later status and result call;
		/// it stays empty until analysis starts.
		/// </summary>
		private string file_id = string.Empty;
		private DateTime scanStart;
		/// <summary>
		/// Minutes, measured from scanStart; zero or less disables the limit.
		/// </summary>
		private int _maxScanTime;
		/// <summary>
		/// Process id captured when pi raises Started. KillAnalyzer uses it and resets it to zero.
		/// </summary>
		private int analyzerPID;
		private ProcessInfo pi;

		#region Protected methods used to raise the events
		/// <summary>
		/// Handler exceptions are swallowed here and in the two raisers below, so a failing
		/// subscriber cannot abort polling or analysis.
		/// </summary>
		protected void OnAnalyzerProgress(double progress)
		{
			try
			{
				if (AnalyzerProgress != null)
				{
					AnalyzerProgress(this, new ProgressEventArgs(progress));
				}
			}
			catch { }
		}
		protected void OnAnalyzerComplete(System.Exception error, int result)
		{
			try
			{
				// Set before any handler runs, so a timer tick that overlaps completion already
				// sees the analysis as finished.
				_complete = true;
				if (AnalyzerCompleted != null )
				{
					AnalyzerCompleted(this, new CompletedEventArgs(error, result));
				}
			}
			catch { }
		}
		protected void OnCommercialFound(CommercialCollection fc)
		{
			try
			{
				if (OnCommercialsFound != null)
				{
					OnCommercialsFound(new CommercialFoundEventArgs(fc));
				}
			}
			catch { }
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Picks the engine. For BestSA or SAV1 it first creates the COM engine and reads its
		/// registration XML: an expired trial discards the engine, and otherwise a surviving engine
		/// sets usedSA to SAV1. If usedSA still equals BestSA, it looks up the DLL in the registry
		/// and, when the DLL is found in mode 1, creates a native handle bound to the file;
		/// otherwise, and for other preferences, comskip is used.
		/// </summary>
		public CommercialAnalyzer(String FileToAnalyze, Wellenor.Common.AnalyzerPreference ap)
		{
			_fileToAnalyze = FileToAnalyze;
			string kp = string.Empty;
			RegistryKey key = null;
			String InstallPath = string.Empty;
			String DataDir = string.Empty;
			if (ap == AnalyzerPreference.BestSA || ap == AnalyzerPreference.SA || ap == AnalyzerPreference.SAV1)
			{
				if(ap == AnalyzerPreference.BestSA || ap == AnalyzerPreference.SAV1)
				{
					try
					{
						sav1 = new ShowAnalyzerLib.ShowAnalyzerClass();
						string regInfo = sav1.GetRegistrationInfo();
						// An empty registration string skips the trial check, so the engine is
						// kept.
						if(!string.IsNullOrEmpty(regInfo))
						{
							System.Xml.XmlDocument reg = new System.Xml.XmlDocument();
							reg.LoadXml(regInfo);
							System.Xml.XmlNode trial = reg.SelectSingleNode("/sa_reg_status/trial");
							System.Xml.XmlNode expire = reg.SelectSingleNode("/sa_reg_status/trial/days_left");
							System.Xml.XmlNode expired = reg.SelectSingleNode("/sa_reg_status/trial/expired");
							if (trial != null)
							{
								if (expire != null)
								{
									lows.Info("Using trial version of ShowAnalyzerSuite.  There are {0} days left in the evaluation.  Go to www.dragonglobal.org to purchase the full version.", expire.InnerText);
								}
								else if (expired != null)
								{
									sav1 = null;
								}
								else
								{
									lows.Info("Using ShowAnalyzerSuite");
								}
							}
						}
						if (sav1 != null)
						{
							usedSA = AnalyzerPreference.SAV1;
							pi = new ProcessInfo("ShowAnalyzerEngine.exe");

						}
					}
					catch(Exception vEx)
					{
						// A failure while creating or querying the COM engine leaves usedSA
						// unchanged, so the DLL probe below can still run.
						lows.Info("ShowAnalyzerSuite is not installed properly try ShowAnalyzer");
						lows.Info(vEx.ToString());
					}
				}
				// This block runs only while usedSA equals BestSA; choosing SAV1 above skips the
				// whole registry and DLL probe.
				if(usedSA == AnalyzerPreference.BestSA)
				{
					try
					{
						key = Registry.LocalMachine.OpenSubKey("Software\\Dragon Global\\ShowAnalyzer");

						if (key != null)
						{
							InstallPath = (string)key.GetValue("DLL");
							DataDir = (string)key.GetValue("Settings");
						}
					}
					catch(Exception ex1)
					{
						lows.Info(ex1.Message);
					}
					finally
					{
						if (key != null)
							key.Close();
					}
					if (InstallPath != string.Empty && File.Exists(Path.Combine(InstallPath, "ShowAnalyzer.dll")))
					{
						int SAMode = 0;
						int DaysLeft = 0;
						// Adds the install folder to this process's Path so the DllImport calls
						// can load ShowAnalyzer.dll. The substring check keeps an existing entry
						// from being appended twice.
						kp = Environment.GetEnvironmentVariable("Path");
						if (kp.IndexOf(InstallPath) == -1)
						{
							kp = kp + ";" + InstallPath;
							SetEnvironmentVariable("Path", kp);
						}

						try
						{
							GetActiveMode(out SAMode, out DaysLeft);
						}
						catch
						{
							// If the mode query throws, a mode.status file in the settings folder
							// counts as mode 1. DaysLeft then stays 0, so the full-version message
							// is logged.
							if (File.Exists(Path.Combine(DataDir, "mode.status")))
							{
								SAMode = 1;
							} 
						}

						if (SAMode == 1) // ShowAnalyzer in Trial or full mode.
						{
							if (DaysLeft > 0)
							{
								lows.Info("Using trial version of ShowAnalyzer.  There are {0} left in the evaluation.  Go to www.dragonglobal.org to purchase the full version.", DaysLeft);
							}
							else
							{
								lows.Info("Using ShowAnalyzer");
							}

							// Argument 1 is passed as the silent parameter.
							saPtr = CreateShowAnalyzer(1);
							int err = SetPath(FileToAnalyze, saPtr);
							// SetPath must return 1, or the analyzer is destroyed and the constructor throws.
							if ( err != 1 )
							{
								DestroyShowAnalyzer(saPtr);
								saPtr = IntPtr.Zero;
								throw new System.ApplicationException("Could not set path");
							}
							usedSA = AnalyzerPreference.SA;
						}
						else
						{
							lows.Info("SA Mode = {0} use comskip", SAMode);
								
							usedSA = AnalyzerPreference.Comskip;
						}
					}
					else
					{
						// Registry entry missing or DLL file absent, so comskip is used instead.
						usedSA = AnalyzerPreference.Comskip;
						lows.Info("Use Comskip");
						pi = new ProcessInfo("comskip.exe");

					}
				}
			}
			else
			{
				usedSA = AnalyzerPreference.Comskip;
				lows.Info("Use Comskip");
				pi = new ProcessInfo("comskip.exe");

			}
			// Only the COM and comskip paths create a ProcessInfo. Subscribing lets
			// AnalyzerStarted record the engine's process id, which KillAnalyzer needs to stop a
			// scan that overruns MaxScanTime.
			if (pi != null)
			{
				pi.Started +=new ProcessInfo.StartedEventHandler(AnalyzerStarted);
			}
		}
		/// <summary>
		/// The chained constructor selects comskip, and these arguments are appended after the file
		/// name on the comskip command line.
		/// </summary>
		public CommercialAnalyzer(String FileToAnalyze, String ComskipArgs)
			: this(FileToAnalyze, AnalyzerPreference.Comskip)
		{
			_comskipArgs = ComskipArgs; 
		}
		public CommercialAnalyzer(String FileToAnalyze)
			: this(FileToAnalyze, AnalyzerPreference.BestSA)
		{
			// Nothing to do
		}
		#endregion

		#region Public Properties
		public Hashtable Context { get { return _context; } set { _context = value; } }
		protected bool CancellationPending { get { return _cancellationPending; } }
		public int PollFrequency { get { return _pollFrequency; } set { _pollFrequency = value; } }
		public int MaxScanTime { get { return _maxScanTime; } set {_maxScanTime = value;}}
		#endregion

		#region Public methods
		public void CancelAsync()
		{
			_cancellationPending = true;
		}

		/// <summary>
		/// Runs AnalyzeFile on a thread-pool thread through the delegate's BeginInvoke, so the
		/// result and any exception reach callers only through the Complete event. _asyncRunning is
		/// not cleared anywhere in this class, so a second call on the same instance throws
		/// InvalidOperationException.
		/// </summary>
		public void AnalyzeAsync()
		{
			if (_asyncRunning)
				throw new System.InvalidOperationException();

			_asyncRunning = true;
			AnalyzeHandler ah = new AnalyzeHandler(AnalyzeFile);
			ah.BeginInvoke(null, null);
		}

		/// <summary>
		/// Runs the selected engine synchronously and returns its code: 1 for the COM engine, the
		/// native Analyze result for the DLL, and 0 for comskip. Complete is raised on success and
		/// on failure, and on failure the exception is passed along before being rethrown.
		/// </summary>
		public int AnalyzeFile()
		{
			Timer progressTimer = null;
			int result = 0; 
			try
			{
				scanStart = DateTime.Now;

				// The timer is created only if Progress already has subscribers; the COM path
				// polls in its own loop instead. For comskip both timer branches are skipped, so
				// its ticks do nothing.
				if ( (AnalyzerProgress != null) && usedSA != AnalyzerPreference.SAV1)
				{
					progressTimer = new Timer(new TimerCallback(HandleProgressUpdate), null, PollFrequency, PollFrequency);
				}

				if (usedSA == AnalyzerPreference.SAV1)
				{
					if (sav1 != null)
					{
						double progress = 0;
						string msg = string.Empty;
						sav1.AnalyzeFile(_fileToAnalyze, null, ref file_id);
						// The loop ends only when progress reaches 1 and the status is "done" at
						// the same time. If GetFoundSAV1Commercials releases the engine after
						// MaxScanTime, sav1 becomes null and the else branch forces both
						// conditions so the loop exits.
						while( progress < 1 || msg != "done")
						{
							Thread.Sleep(PollFrequency);
							if (sav1 != null)
							{
								sav1.GetStatus(file_id, out progress, out msg);
								OnAnalyzerProgress(progress * 100);
								CommercialCollection fc= GetFoundSAV1Commercials();
								if (fc.Count > numCommFound)
								{
									numCommFound = fc.Count;
									OnCommercialFound(fc);
								}
							}
							else
							{
								msg = "done";
								progress = 1;
							}
						}	
						result = 1;
					}
					else
					{
						throw new System.ApplicationException("SAV1 cannot be used");
					}
				}
				else if (usedSA == AnalyzerPreference.SA)
				{
					result = Analyze(saPtr, 1, 0);
					if ( result != 0 && result == -3 )
						lows.Info("ShowAnalyzer is not registered and no third party decoders were found");
				}
				else if (usedSA == AnalyzerPreference.Comskip)
				{
					lows.Info("Using comskip");
					result = AnalyzeWithComskip();
				}
				
				// Announce completion
				OnAnalyzerComplete(null, result);
				return result;
			}
			catch(Exception ex)
			{
				// Announce completion, passing along exception via error
				OnAnalyzerComplete(ex, result);
				throw ex;
			}
			finally
			{
				if (progressTimer != null)
				{
					// Change(-1, -1) stops further callbacks before the timer is disposed.
					progressTimer.Change(-1, -1);
					progressTimer.Dispose();
				}
				// Subtracting the delegate from itself leaves null, which removes every Progress
				// handler once analysis ends.
				if (AnalyzerProgress != null)
				{
					AnalyzerProgress -= AnalyzerProgress;
				}
			}
		}

		/// <summary>
		/// Returns null when usedSA matches none of the three engines.
		/// </summary>
		public CommercialCollection GetFoundCommercials()
		{
			if (usedSA == AnalyzerPreference.SAV1)
				return GetFoundSAV1Commercials();
			else if (usedSA == AnalyzerPreference.SA)
				return GetFoundSACommercials();
			else if (usedSA == AnalyzerPreference.Comskip)
				return GetFoundComskipCommercials();
			else
			{
				lows.Info("Unknown analyzer");
				return null;
			}
		}
		#endregion

		#region Private methods

		// Private stuff
		private int AnalyzeWithComskip()
		{
			// Launches comskip from the Applications folder under the app path and returns 0
			// whatever comskip does. With Sage or per-file XML storage, the command line is the
			// quoted file plus _comskipArgs, for example "show.ts" --ini x. Otherwise ComXmlPath
			// is passed as a second quoted argument, matching where GetFoundComskipCommercials
			// later reads.
			string comskipdirectory = Path.Combine(lows.AppPath, "Applications");
			string comskipexe = Path.Combine(comskipdirectory, "comskip.exe");

			string Oldfilename = BaseAction.ChangeFileExtension(_fileToAnalyze, "txt");
			// Checks write access to the txt-extension path derived from the recording before
			// comskip runs.
			BaseSettings.CheckWriteAccess(Oldfilename);

			lows.Info("Running comskip this may take a while.");
			RunExternalNostatus re = new RunExternalNostatus();
			re.Context = Context;
			re.ReadError = true;
			if (bs.UseSage || bs.StoreXmlWithFiles)
			{
				re.Run(comskipexe, String.Format("\"{0}\" {1}",
					_fileToAnalyze, _comskipArgs));
			}
			else
			{
				re.Run(comskipexe, String.Format("\"{0}\" \"{1}\" {2}",
					_fileToAnalyze, bs.ComXmlPath, _comskipArgs));
			}
			
			return 0;
		}
		/// <summary>
		/// Reads comskip's output from the place AnalyzeWithComskip chose: an .edl beside the
		/// recording for Sage, an .xml beside it when StoreXmlWithFiles is set, or the named XML
		/// file in ComXmlPath. Each entry is an array whose first two values are the start and end
		/// times.
		/// </summary>
		private CommercialCollection GetFoundComskipCommercials()
		{
			CommercialCollection ret = new CommercialCollection();
			try
			{
				// Clean up artifacts
				string path;
				ArrayList time = null;
				if (bs.UseSage)
				{
					time = FindCommercials.ReadEdlCommercials(Path.ChangeExtension(_fileToAnalyze, ".edl")) ;
				}
				else if (bs.StoreXmlWithFiles)
				{
					time = FindCommercials.ReadCommercials(Path.ChangeExtension(_fileToAnalyze, ".xml"));
				}
				else
				{
					time = FindCommercials.ReadCommercials(Path.Combine(bs.ComXmlPath, FindCommercials.GetXmlFilename(_fileToAnalyze)));
				}
				if (time != null)
				{
					if (time.Count > 0) 
					{
						foreach (double[] t in time)
						{
							Commercial c = new Commercial();
							c.startTime = t[0];
							c.endTime = t[1];
							ret.Add(c);
						}
					}
				}
				// Removes comskip's side files; ChangeExtension turns show.ts into show.txt and
				// show.logo.txt.
				path = Path.ChangeExtension(_fileToAnalyze, ".txt");
				if (File.Exists(path))
					File.Delete(path);
				path = Path.ChangeExtension(_fileToAnalyze, ".logo.txt");
				if (File.Exists(path))
					File.Delete(path);
				// With MaxScanTime 30 and a scan started at minute 0, a call at minute 31 passes
				// this test and kills the engine process.
				if ( _maxScanTime > 0 && scanStart.AddMinutes(_maxScanTime) < DateTime.Now)
				{
					lows.Info("Abort Comskip Scan");
					this.KillAnalyzer();
				}
				return ret;
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Handler for pi.Started; the local pi shadows the field and is the sender.
		/// </summary>
		private void AnalyzerStarted(object sender, EventArgs e)
		{
			ProcessInfo pi = sender as ProcessInfo;
			if (pi != null)
			{
				analyzerPID = pi.ProcessId;
			}
		}

		/// <summary>
		/// Parses the COM engine's result XML, one commercial for each /root/commercial element
		/// with start and end attributes. Once MaxScanTime is exceeded, it kills the engine process
		/// and releases and clears sav1, which ends the polling loop in AnalyzeFile. Errors are
		/// logged, and whatever was collected so far is returned.
		/// </summary>
		private CommercialCollection GetFoundSAV1Commercials()
		{
			CommercialCollection ret = new CommercialCollection();
			try
			{
				if (sav1 != null)
				{
					string xml = sav1.GetCommercialResults(file_id, true);
					if (!string.IsNullOrEmpty(xml))
					{
						System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
						doc.LoadXml(xml);
						foreach(System.Xml.XmlNode com in doc.SelectNodes("/root/commercial"))
						{
							Commercial c = new Commercial();
							c.startTime = System.Xml.XmlConvert.ToDouble(com.Attributes["start"].Value);
							c.endTime = System.Xml.XmlConvert.ToDouble(com.Attributes["end"].Value);
							ret.Add(c);
						}
					}
					if ( _maxScanTime > 0 && scanStart.AddMinutes(_maxScanTime) < DateTime.Now)
					{
						lows.Info("Abort SAV1 Scan");
						lows.Info("MaxScanTime: {0} StartScanTime: {1} Now: {2}", _maxScanTime, scanStart, DateTime.Now);
						this.KillAnalyzer();
						try
						{
							Marshal.ReleaseComObject(sav1);
							sav1 = null;
						}
						catch
						{
						}
					}
				}
			}
			catch(Exception ex1)
			{
				lows.Info(ex1.ToString());
			}
			return ret;
		}

		/// <summary>
		/// Does nothing while analyzerPID is zero. If GetProcessById or Kill throws, the exception
		/// is only logged and the id is kept.
		/// </summary>
		private void KillAnalyzer()
		{
			if ( analyzerPID > 0)
			{
				try
				{
					using (Process p = Process.GetProcessById(analyzerPID))
					{
						lows.Info("Kill PID: {0}", analyzerPID);
						p.Kill();
						analyzerPID = 0;
					}
				}
				catch(Exception ex)
				{
					lows.Info("KillAnalyzer: {0}", ex.Message);
				}
			}
		}
		/// <summary>
		/// GetCommercialList returns the count and a pointer to a contiguous array of Commercial
		/// structures. Each element is copied into a managed Commercial, then DestroyStructure is
		/// called on the element, and the pointer advances by the structure size. A count of zero
		/// or less gives an empty collection.
		/// </summary>
		private CommercialCollection GetFoundSACommercials()
		{
			// Marshal the array returned from the dll
			CommercialCollection ret = new CommercialCollection();
			try
			{
				int Count;
				IntPtr commptr;
				Count = GetCommercialList(out commptr, saPtr);
				if ( Count > 0)
				{
					IntPtr currentcomm = commptr;
					for(int i = 0; i < Count; i++)
					{
						Commercial n = (Commercial)Marshal.PtrToStructure(currentcomm, typeof(Commercial));
						ret.Add(n);
						Marshal.DestroyStructure(currentcomm, typeof(Commercial));
						currentcomm = (IntPtr)(((int)currentcomm) + Marshal.SizeOf(n));

					}
				}
				return ret;
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Timer callback on a thread-pool thread. With a COM job id it polls status and results
		/// like the AnalyzeFile loop. With a live native handle it either kills the DLL analysis
		/// after cancellation was requested or reports progress and newly found breaks.
		/// </summary>
		private void HandleProgressUpdate(Object ignored)
		{
			// Fire progress event
			if ( sav1 != null && file_id != string.Empty)
			{
				double progress;
				string status;
				sav1.GetStatus(file_id,out progress, out status);
				// Progress arrives as a fraction, so 0.42 is reported as 42.
				OnAnalyzerProgress(progress * 100);
				CommercialCollection fc= GetFoundSAV1Commercials();
				if (fc.Count > numCommFound)
				{
					numCommFound = fc.Count;
					OnCommercialFound(fc);
				}

			} 
			else if (saPtr != IntPtr.Zero && !_complete)
			{
				// Process any requested messages
				if (CancellationPending)
				{
					try
					{
						Kill(saPtr);
					}
					catch{}
				}
				else
				{
					try
					{
						// Get progress too
						double progress = GetProgress(saPtr);
						OnAnalyzerProgress(progress * 100);
						CommercialCollection fc= GetFoundSACommercials();

						if (fc.Count > numCommFound)
						{
							numCommFound = fc.Count;
							OnCommercialFound(fc);
						}
					}
					catch (Exception ex)
					{
						// Most likely an exception indicates the underlying analyzer has been
						// destroyed.  To get aborting right, just kill the whole process!
						try
						{
							Kill(saPtr);
						}
						catch{}
						// Reporting completion with the exception sets _complete, so later ticks
						// stop touching the handle.
						OnAnalyzerComplete(ex, 1);
					}
				}
			}
		}

		#endregion

		#region IDisposable
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposed flag makes repeated calls do nothing. The ProcessInfo is disposed only
		/// through Dispose(), while the native handle is destroyed whenever it is still set.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing && pi != null)
				{
					pi.Dispose();
				}
				if (saPtr != IntPtr.Zero)
				{
					DestroyShowAnalyzer(saPtr);
					saPtr = IntPtr.Zero;
				}
			}
			disposed = true;
		}
		#endregion

		#region Local APIs 
		/// <summary>
		/// Entry points of the native analyzer, resolved through the Path extended in the
		/// constructor. Except CreateShowAnalyzer and GetActiveMode, they take the handle that
		/// CreateShowAnalyzer returned.
		/// </summary>
		[DllImport("ShowAnalyzer.dll", EntryPoint="CreateShowAnalyzer", SetLastError=true)]
		private static extern IntPtr CreateShowAnalyzer(int silent);

		[DllImport("ShowAnalyzer.dll", EntryPoint="DestroyShowAnalyzer", SetLastError=true)]
		private static extern void DestroyShowAnalyzer(IntPtr ShowAnalyzerPointer);

		[DllImport("ShowAnalyzer.dll", EntryPoint="Analyze", SetLastError=true)]
		private static extern int Analyze(IntPtr ShowAnalyzerPointer, int searchForCommercials, int searchForCaptions);

		[DllImport("ShowAnalyzer.dll", EntryPoint="SetProfile", SetLastError=true)]
		private static extern int SetProfile(string PathToProfile, IntPtr ShowAnalyzerPointer);

		[DllImport("ShowAnalyzer.dll", EntryPoint="SetPath", SetLastError=true)]
		private static extern int SetPath(string PathToMpeg, IntPtr ShowAnalyzerPointer);

		[DllImport("ShowAnalyzer.dll", EntryPoint="GetActiveMode", SetLastError=true)]
		private static extern void GetActiveMode(out int mode, out int daysLeft );

		[DllImport("ShowAnalyzer.dll", EntryPoint="Kill", SetLastError=true)]
		private static extern void Kill(IntPtr saPtr);

		[DllImport("ShowAnalyzer.dll", EntryPoint="GetProgress", SetLastError=true)]
		private static extern double GetProgress(IntPtr saPtr);

		[DllImport("ShowAnalyzer.dll", EntryPoint="GetCommercialList", SetLastError=true)]
		private static extern int GetCommercialList(out IntPtr commercials, IntPtr ShowAnalyzerPointer);

		/// <summary>
		/// Changes the environment of this process only, which is all the constructor's Path update
		/// needs for the later DLL loads.
		/// </summary>
		[DllImport("Kernel32.DLL", EntryPoint="SetEnvironmentVariable", SetLastError=true)]
		private static extern bool SetEnvironmentVariable(string lpName, string lpValue);
		#endregion 

	}

}
