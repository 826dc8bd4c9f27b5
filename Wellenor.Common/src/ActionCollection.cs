/*
 * Holds an ordered list of actions and runs them one after another against a shared Context
 * hashtable, while Profiles indexes such lists by their Name. ActionCollection re-sorts after
 * every add, remove or indexed set, so steps run in Ordinal order. Run starts each step on its own
 * background thread and waits, with an optional per-step timeout. It stops at the first failure
 * that is not allowed to continue, and waits for a worker slot when a step sets the Throttle flag.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using Wellenor.Common.DVRMSFileWatcher;

namespace Wellenor.Common
{
	[Serializable]
	public class ActionCollection: ArrayList, IComparable
	{
		private string _Description;
		private string _Name;
		public string Name
		{
			get {return _Name;}
			set {_Name = value;}
		}
		public string Description
		{
			get {return _Description;}
			set {_Description = value;}
		}

		public void Add(BaseAction o)
		{
			base.Add(o);
			// Sort uses BaseAction.CompareTo, so the list stays ordered by Ordinal, and actions
			// with equal Ordinal have no fixed relative order.
			this.Sort();
		}

		public void Remove(BaseAction o)
		{
			base.Remove(o);
			this.Sort();
		}

		public new BaseAction this[int i]
		{
			get {return (BaseAction)base[i];}
			set {base[i] = value;
					// Because the list is re-sorted, the action just stored may no longer sit at
					// index i.
					Sort();}
		}

		public override string ToString()
		{
			return Description;
		}

		#region IComparable Members

		public int CompareTo(object obj)
		{
			if(obj is ActionCollection)
			{
				ActionCollection temp = (ActionCollection)obj;
				// Collections are ordered by Name, and a null Name on this instance throws
				// NullReferenceException.
				return this.Name.CompareTo(temp.Name);
			}
			throw new ArgumentException("object is not a ActionCollection");
		}

		#endregion

		/// <summary>
		/// Returns false when a step that fails without ContinueOnFail stops the list.
		/// </summary>
		public bool Run(Hashtable Context)
		{
			bool success = true;
			FWSettings setting = FWSettings.Load();
			using(DVRMStoMpegSemaphore throttler = new DVRMStoMpegSemaphore(setting.NumWorkers))
			{
				TimeSpan allTime = TimeSpan.FromTicks(DateTime.Now.Ticks);
				try
				{
					using(System.Diagnostics.Process proc = System.Diagnostics.Process.GetCurrentProcess())
					{
						lows.Info("ProcessId = {0}", proc.Id);
					}
					lows.Info("DvrmsToolbox Version: {0}", Assembly.GetEntryAssembly().GetName().Version);
					foreach (BaseAction act in this)
					{
						int timeout = 0;
						TimeSpan runTime = TimeSpan.FromTicks(DateTime.Now.Ticks);
						act.Context = Context;
						lows.Info(act.ToString());
						if (Context["Timeout"] != null)
							timeout = Convert.ToInt32(Context["Timeout"]);
						Thread t = new Thread(new ThreadStart(act.Process));
						t.IsBackground = true;
						t.Start();
						if (timeout > 0)
							t.Join(timeout*60000);
						else
							t.Join();
						// A step that timed out but may continue on failure is left running while
						// the next step starts.
						if ((!act.Success) &&(!act.ContinueOnFail))
						{
							// A background thread does not keep the process alive, but a timed-out
							// step keeps running unless it is aborted.
							if (t.IsAlive)
							{
								try
								{
									t.Abort();
								}
								catch
								{
									lows.Info("Could not abort thread");
								}
							}
							lows.Info("Action did not complete successfully");
							success = false;
							break;
						}
						GC.Collect();	// release the handle on the temp file
						TimeSpan thisTime = TimeSpan.FromTicks(DateTime.Now.Ticks) - runTime;
						lows.Info(string.Format("Duration = {0}", thisTime.ToString()));
						if (Context.Contains("Throttle"))
						{
							if ((bool)Context["Throttle"])
							{
								lows.Info("Waiting for available worker: {0} {1}", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString());
								throttler.WaitOne();
								lows.Info("Worker allocated: {0} {1}", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString());
							}
							// The flag is removed once read, so a later step must set it again to
							// cause another wait.
							Context.Remove("Throttle");
						}
					}
				}
				finally
				{
					// This runs whether the loop finishes, breaks or throws, so the throttler's
					// lock is always released.
					throttler.ReleaseLock();
					TimeSpan totTime = TimeSpan.FromTicks(DateTime.Now.Ticks) - allTime;
					lows.Info(string.Format("Total Duration = {0}", totTime.ToString()));
				}
			}
			return success;
		}
	}

	[Serializable]
		public class Profiles: Hashtable
	{
		public void Add(ActionCollection Profile)
		{
			// Hashtable.Add throws ArgumentException when a profile with the same Name is already
			// stored, whereas the indexer setter replaces it.
			base.Add(Profile.Name, Profile);
		}

		public void Remove(string Key)
		{
			base.Remove(Key);
		}

		public new ActionCollection this[string Key]
		{
			// A missing key gives null rather than an exception.
			get {return (ActionCollection)base[Key];}
			set {base[Key] = value;}
		}
	}
}
