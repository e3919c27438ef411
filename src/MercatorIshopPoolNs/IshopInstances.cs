using System;
using System.Web;
using System.Web.Configuration;
using System.Collections;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using MercatorIshopNs;

namespace MercatorIshopPoolNs
{
	// THIS CLASS IS USED BY THE POOL OF INSTANCES
	// OBJECT METHOD releasefromaspx MUST EXIST ON THE SERVER OBJECT
	class IshopInstance {
		internal int InstanceNum=0;

		// NEXT VARIABLES CONTROL WHICH IS THE MERCATOR VISUAL FOXPRO SERVER CONNECTED TO THIS INSTANCE
		// NORMALLY DEFAULT IS HERE 
		private string MercatorIshopExe="MercatorIshop";

		internal object Ishop=null;

		internal DateTime Created=DateTime.Now;
		/// <summary>
		/// Starts busy so getNextInstance never hands out an instance before it is set up.
		/// </summary>
		internal bool isIshopBusy=true;	// POINTS WHETHER DLL CAN BE USED
		internal int Hits=0;			// HOW MANY CALLS HAS BEEN PROCESSED BY THE DLL			
		internal DateTime LastHit=DateTime.Now;

		internal int ProcessId=0; // PROCESS ID OF THE INSTANCE

		internal MercatorIshopNs.TunnelIshop TunnelObject=null;

		internal IshopInstance(int n, string s) {
			InstanceNum=n;
			MercatorIshopExe=s;
		}

		/// <summary>
		/// Finalizer runs Release so the server instance is still released when the pool drops an
		/// instance without calling Release.
		/// </summary>
		~IshopInstance() {
			Release();
		}

		internal void Release() {
			if (Ishop!=null) {
				string s="Intance #"+(InstanceNum+1)+" of static class "+MercatorIshopExe+" is released ! (processId="+ProcessId+")";
				try {
					TunnelObject=null;
					System.Type t=System.Type.GetTypeFromProgID(MercatorIshopExe+".MercatorIshop");
					// The late-bound call needs the server's ProgID type, so releasefromaspx must
					// exist on the server object or the catch takes over.
					t.InvokeMember("releasefromaspx", BindingFlags.InvokeMethod, null, Ishop, null);
					// ReleaseComObject runs after releasefromaspx because the call needs the live
					// reference.
					Marshal.ReleaseComObject(Ishop);
					Ishop=null;
				} catch (Exception e) {
					s=s+"\r\n\n"+e.Message;
					System.Diagnostics.Trace.TraceError(s);
				}
			} else {
					string s="Intance #"+InstanceNum+" of static class "+MercatorIshopExe+" is released, but Ishop was null !";
			}
		
		}
	}

	//	CLASS CONTAINS COLLECTION OF ALL OBJECTS OF CLASS IshopInstance
    internal class IshopInstances : CollectionBase {
		// NUMBER OF THE LAST INSTANCE CREATED: A NUMBER IS NEVER GIVEN TWICE
		internal int LastInstanceNum=-1;

		// ADD an INSTANCE
		internal virtual void Add(IshopInstance NewInstance) {
			lock (this) {
				List.Add(NewInstance);
			}
		}

		// REMOVE an INSTANCE; the others keep their numbers
		internal virtual void Remove(IshopInstance OldInstance) {
			lock (this) {
				List.Remove(OldInstance);
			}
		}

		// GET an INSTANCE by its InstanceNum, null when it is not in the collection
		internal virtual IshopInstance this[int InstanceNum] {
			get{
				lock (this) {
					foreach(IshopInstance item in this) {
						if (item.InstanceNum==InstanceNum) return item;
					}
				}
				return null;
			}
		}
		/// <summary>
		/// Each instance is released before the list is emptied so no server object is left without
		/// its release call.
		/// </summary>
		internal virtual void Clear() {
			lock (this) {
				foreach(IshopInstance item in this) {
					item.Release();
				}

				base.Clear();
			}
		}

		internal int getNextInstance(int WaitForInstance) {
				
				// Waits for next available instance. Max WaitForInstance 
				lock (this) {
					foreach(IshopInstance item in this) {
						// The check and the set are locked, so two requests never take the same
						// instance.
						if (item.isIshopBusy==false) {
							item.isIshopBusy=true;
							return item.InstanceNum;
						}
					}
				}
				if (Count>0) {
					// Waits only once; with an empty pool it returns at once.
					System.Threading.Thread.Sleep(WaitForInstance);
					lock (this) {
						foreach(IshopInstance item in this) {
							if (item.isIshopBusy==false) {
								item.isIshopBusy=true;
								return item.InstanceNum;
							}
						}
					}
				}
				// -9 means no free instance.
				return -9;
		}
	}
}
