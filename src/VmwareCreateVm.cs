/*
 * Restores a backed-up virtual machine through the vSphere SOAP API (VimService). create_vm reads
 * optional settings from a Hashtable, lists existing machines, and compares disk sets with
 * find_vmdk. When it needs a new machine, it picks a datastore with get_datastorename, builds the
 * machine with create_vmspecific, and maps old disk paths to new ones with replace_datasteore.
 * Each network method opens its own session: it sets ServicePointManager globals, fetches
 * ServiceContent, logs in, works from the root folder and logs out. CLONE_MOREF_all maps machine
 * names to object IDs, and getThumbprint runs a generated PowerShell script to read a server's
 * certificate hash.
 */
using System;
using System.Collections;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Net;

using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Vim25Api;

using System.Net.Security;
namespace VmwareBackup
{
	public partial class Vmware
	{
		/// <summary>
		/// Connects to the server and, for each datacenter found, resolves the VM folder, the first
		/// HostSystem, that host's compute resource and its resource pool. It then submits
		/// CreateVM_Task with a spec from createVmConfigSpec. Any failure goes into error_create,
		/// prefixed with "Unable to create VM". A successful first attempt leaves error_create as
		/// the caller passed it.
		/// </summary>
		public void create_vmspecific(string ipaddress, string username, string password, string port, string vmname, string datastore,
		                              string[] vmdk_path, ref string error_create, long  vmdkbytes=0, string vm_guestid="", long memmoryinmb=0, string scscicontroller="",
		                              int numcpu=1, string network_adapter="virtuale1000", string network_adapter1="", string firmware="", int videonumdisplay=0,
		                              long videoramsize=0, long videographicsmemory=0, bool bvideoramsizespecified=false,bool bvideo3dsupport=false, string svideo3drender="",
		                              bool bvideo3graphicsmemory=false)
		{

			try{

				writetrace("Entered create_vmspecific");
				// ServicePointManager members are static, so these settings apply to every later
				// connection in the process, not just this session. The validation callback is
				// assigned and then a second delegate is chained onto it.
				ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertifications;

				System.Net.ServicePointManager.DefaultConnectionLimit = 99;
				ServicePointManager.ServerCertificateValidationCallback
					+= (sender, cert, chain, sslPolicyErrors) => true;
				// Combines the TLS 1.0, 1.1 and 1.2 flags bitwise, so the handshake may use any of
				// the three.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
				writeconfig();

				VimService _service;
				ManagedObjectReference _svcRef;
				writetrace("Connection started");

				_svcRef = new ManagedObjectReference();
				_svcRef.type = "ServiceInstance";
				_svcRef.Value = "ServiceInstance";

				_service = new VimService();
				// Web service proxy timeouts are in milliseconds, so 60,000,000 is about 16.7
				// hours for a single call.
				_service.Timeout = 60000000;
				// The endpoint is https, then the trimmed host, a colon, the trimmed port and the
				// path /sdk. Surrounding spaces in either argument are removed before joining.
				_service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim()  + "/sdk";
				// The cookie container keeps the session cookie that Login sets, so later calls on
				// _service run inside the logged-in session.
				_service.CookieContainer = new System.Net.CookieContainer();
				// The fixed "ServiceInstance" reference is the entry point. Its content supplies
				// the sessionManager, rootFolder and propertyCollector references used below.
				ServiceContent _sic = _service.RetrieveServiceContent(_svcRef);
				try{
					// A login failure returns at once with the message in error_create. No Logout
					// is attempted, since no session exists.
					_service.Login(_sic.sessionManager, username, password, null);
				}catch(Exception ex){
					error_create="Unable to create VM" + ex.Message;
					return;
				}
				ManagedObjectReference rootFolder = _sic.rootFolder;

				// Requests only the "name" property of Datacenter objects. Starting at rootFolder
				// with the full traversal as the select set, retrievePropertiesEx returns one
				// ObjectContent per datacenter reached.
				string[][] typeInfo = new string[][] { new string[] { "Datacenter", "name",},};
				ManagedObjectReference pc = _sic.propertyCollector;
				SelectionSpec[] fullTraversalArray = null;
				fullTraversalArray = buildFullTraversal();

				PropertySpec[] propspecary = BuildPropertySpecArray(typeInfo);
				//Specify Object Set
				PropertyFilterSpec pfs = new PropertyFilterSpec(); pfs.propSet = propspecary;
				pfs.objectSet = new ObjectSpec[] { new ObjectSpec() };
				pfs.objectSet[0].obj = rootFolder;
				pfs.objectSet[0].skip = false;
				pfs.objectSet[0].selectSet = fullTraversalArray;

				ObjectContent[] ocary = retrievePropertiesEx(ref _service, pc, new PropertyFilterSpec[] { pfs }, null);
				// Everything inside this loop, CreateVM_Task included, runs once for each
				// datacenter returned.
				foreach (ObjectContent oc in ocary)
				{
					//Refer to the VM folder in data center
					ManagedObjectReference dcmor	= oc.obj;
					ObjectContent[] ocaryvm =
						GetObjectProperties(ref _service,ref _sic, _sic.propertyCollector, dcmor,
						                    new string[] { "vmFolder" });
					ManagedObjectReference vmmorFolder = null;
					// vmmorFolder ends as the value of the last property returned, which is the
					// requested vmFolder reference. The "name" branch only assigns a local
					// variable.
					foreach (ObjectContent ch in ocaryvm) {
						vmmorFolder	= ocaryvm[ 0].obj;
						foreach (DynamicProperty pv in ch.propSet) {
							vmmorFolder	= (ManagedObjectReference)pv.val;
							if(pv.name.Equals("name")){
								string name=(string)pv.val;
							}
						}
					}
					//Refer to the Host folder in data center

					ObjectContent[] ocaryhost =
						GetObjectProperties(ref _service,ref _sic, _sic.propertyCollector, dcmor,
						                    new string[] { "hostFolder" });

					//First I need to refer to a specific host then I need to refer to computer resource of the host because
					//resource pool, datastores are attributes of computer resource
					ManagedObjectReference hostReference = GetFirstDecendentMoRef(ref _service,ref _sic, dcmor, "HostSystem");
					// Lists ComputeResource objects under the datacenter's host folder. The
					// HostSystem found just above is the one whose owning compute resource is
					// wanted.
					ArrayList hosts = GetDecendentMoRefs(ref _service, ref _sic,
					                                     ocaryhost[0].obj, "ComputeResource",null);

					// The host's name is the key used to match it inside each compute resource's
					// host list.
					string Hostname=(string)GetDynamicProperty(ref _service,ref _sic,hostReference,"name");

					//Find the compute resource which belongs to host that we are interested in
					ManagedObjectReference _computeResource=null;
					// For each compute resource, its "host" array is fetched and each member's
					// name is compared with Hostname. On a match, k and l are pushed past their
					// bounds and break leaves the inner loop, so the outer loop ends too. With no
					// match, _computeResource stays null and is passed as null to the pool lookup.
					for (int k = 0; k <  hosts.Count; k++)
					{

						//Fetch host of the compute resource refers to
						ManagedObjectReference[] computehosts =
							(ManagedObjectReference[])GetDynamicProperty(ref _service,ref _sic,(ManagedObjectReference)hosts[k], "host");
						if(computehosts!=null){
							if(computehosts.Length >= 1){
								for (int l = 0; l <  computehosts.Length; l++)
								{

									if(((string)GetDynamicProperty(ref _service,ref _sic,computehosts[l],"name")).Equals(Hostname))
									{
										_computeResource	= (ManagedObjectReference)hosts[k];
										k=hosts.Count+1;
										l=computehosts.Length+1;
										break;
									}
								}
							}
						}
					}

					//Now get the resource pool from compute resource
					ObjectContent[] poolContainer =
						GetObjectProperties(ref _service,ref _sic, _sic.propertyCollector, _computeResource,
						                    new string[] { "resourcePool" });

					ManagedObjectReference poolReference = null;

					// poolReference keeps the last property value, the resourcePool reference of
					// the matched compute resource.
					foreach (ObjectContent ch in poolContainer) {
						foreach (DynamicProperty p in ch.propSet) {
							poolReference	= (ManagedObjectReference)p.val;
							if(p.name.Equals("name")){
								string name=(string)p.val; //ResourcePool
							}
						}
					}


					// Fields assigned after this call (name, annotation, memory, CPU count, guest
					// ID and firmware) overwrite whatever the builder put there.
					VirtualMachineConfigSpec vmSpec =createVmConfigSpec(ref _service,ref _sic, vmname,  datastore, 1024,  _computeResource, hostReference, vmdk_path, scscicontroller, numcpu,
					                                                    network_adapter,  network_adapter1,  firmware, videonumdisplay,
					                                                    videoramsize,  videographicsmemory,bvideoramsizespecified, bvideo3dsupport,  svideo3drender, bvideo3graphicsmemory);
					vmSpec.name = vmname;
					vmSpec.annotation = "VirtualMachine Annotation";
					// memmoryinmb of zero or below falls back to 1024 MB. For example, 4096 is
					// used as given and 0 becomes 1024.
					if(memmoryinmb>0)
						vmSpec.memoryMB = memmoryinmb;
					else
						vmSpec.memoryMB = 1024;

					// Generated SOAP proxies serialize value-type fields only when the matching
					// Specified flag is true. Without these flags, memoryMB and numCPUs would not
					// be sent.
					vmSpec.memoryMBSpecified=true;
					// Any numcpu below 2, including 0 or a negative number, becomes 1.
					if(numcpu>1)
					{
						vmSpec.numCPUs =numcpu ;
					}
					else
						vmSpec.numCPUs = 1;
					vmSpec.numCPUsSpecified=true;
					// An empty guest ID falls back to "otherGuest". An empty firmware string
					// leaves the firmware field unset.
					if(vm_guestid.Length>0){
						vmSpec.guestId = vm_guestid;
					}
					else{
						vmSpec.guestId = "otherGuest";

					}
					if(firmware.Length>0){
						vmSpec.firmware = firmware;

					}
					// The VM is created in the datacenter's VM folder on the chosen pool and host.
					// WaitForTask blocks until the task ends and fills result with its message.
					// Success is recognized only by the exact string "sucess".
					ManagedObjectReference taskMoRef = _service.CreateVM_Task(vmmorFolder,vmSpec, poolReference,hostReference);
					string result="";
					string taskstatus = WaitForTask(ref _service, ref _sic, taskMoRef,ref result);
					if (taskstatus.Equals("sucess"))
					{
						writetrace("Success in creating VM");
					}
					else{
						writetrace("Failure in creating VM ::" + result);
						error_create="Unable to create VM" + result;
						// When the failure text mentions "guestid" in any letter case, the same
						// spec is sent again with one CPU and guest "otherGuest", keeping the
						// memory rule. error_create is cleared only if this second task succeeds.
						if(result.ToLower().Contains("guestid")){
							vmSpec.name = vmname;
							vmSpec.annotation = "VirtualMachine Annotation";
							if(memmoryinmb>0)
								vmSpec.memoryMB = memmoryinmb;
							else
								vmSpec.memoryMB = 1024;
							vmSpec.memoryMBSpecified=true;
							vmSpec.numCPUs = 1;
							vmSpec.numCPUsSpecified=true;
							vmSpec.guestId = "otherGuest";
							ManagedObjectReference taskMoRef1 = _service.CreateVM_Task(vmmorFolder,vmSpec, poolReference,hostReference);
							string result1="";
							string taskstatus1 = WaitForTask(ref _service, ref _sic, taskMoRef1,ref result1);
							if (taskstatus1.Equals("sucess"))
							{
								writetrace("Vm successfully created for second time with otherguest");
								error_create="";
							}
							else{
								error_create="Unable to create VM" + result1 ;
							}

						}

					}
				}

				// Logout errors are only traced, so they never replace the outcome already stored
				// in error_create.
				try{
					_service.Logout(_sic.sessionManager);
				}catch(Exception ex){
					writetrace("Error in Logout" + ex.ToString());
				}

			}catch(Exception ex){
				// Any other exception, such as a failed cast or a null reference from the lookups,
				// ends up here with its message appended to the error prefix.
				error_create="Unable to create VM" + ex.Message;
				writetrace("Error create_vmspecific" + ex.ToString());
			}

		}

		/// <summary>
		/// Uses the same connection and datacenter walk as create_vmspecific, then reads the host's
		/// ConfigTarget. For each datacenter it adds at most one datastore name, as both key and
		/// value. A login failure is swallowed. Any later exception is traced, and the table is
		/// returned with whatever was added before it.
		/// </summary>
		public Hashtable get_datastorename(string ipaddress, string username, string password, string port,
		                                   long vmdkbytes)
		{
			Hashtable ht=new Hashtable();
			try{
				writetrace("Entered get_datastorename");
				string datastoreName="";
				System.Net.ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertifications;

				System.Net.ServicePointManager.DefaultConnectionLimit = 99;
				ServicePointManager.ServerCertificateValidationCallback
					+= (sender, cert, chain, sslPolicyErrors) => true;
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
				writeconfig();
				VimService _service;
				ManagedObjectReference _svcRef;
				writetrace("Connection started");
				_svcRef = new ManagedObjectReference();
				_svcRef.type = "ServiceInstance";
				_svcRef.Value = "ServiceInstance";
				_service = new VimService();
				_service.Timeout = 60000000;
				_service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim()  + "/sdk";
				_service.CookieContainer = new System.Net.CookieContainer();
				ServiceContent _sic = _service.RetrieveServiceContent(_svcRef);
				try{
					_service.Login(_sic.sessionManager, username, password, null);
				}catch(Exception ex){
					ex.ToString();
				}


				ManagedObjectReference rootFolder = _sic.rootFolder;
				string[][] typeInfo = new string[][] { new string[] { "Datacenter", "name",},};
				ManagedObjectReference pc = _sic.propertyCollector;
				SelectionSpec[] fullTraversalArray = null;
				fullTraversalArray = buildFullTraversal();
				PropertySpec[] propspecary = BuildPropertySpecArray(typeInfo);
				//Specify Object Set
				PropertyFilterSpec pfs = new PropertyFilterSpec(); pfs.propSet = propspecary;
				pfs.objectSet = new ObjectSpec[] { new ObjectSpec() };
				pfs.objectSet[0].obj = rootFolder;
				pfs.objectSet[0].skip = false;
				pfs.objectSet[0].selectSet = fullTraversalArray;
				ObjectContent[] ocary = retrievePropertiesEx(ref _service, pc, new PropertyFilterSpec[] { pfs }, null);
				foreach (ObjectContent oc in ocary)
				{
					//Refer to the VM folder in data center
					ManagedObjectReference dcmor	= oc.obj;
					ObjectContent[] ocaryvm =
						GetObjectProperties(ref _service,ref _sic, _sic.propertyCollector, dcmor,
						                    new string[] { "vmFolder" });

					foreach (ObjectContent ch in ocaryvm) {
						foreach (DynamicProperty pv in ch.propSet) {
							ManagedObjectReference vmFolder = (ManagedObjectReference)pv.val;
							if(pv.name.Equals("name")){
								string dcname=(string)pv.val;
							}
						}
					}
					//Refer to the Host folder in data center
					ObjectContent[] ocaryhost =
						GetObjectProperties(ref _service,ref _sic,_sic.propertyCollector, dcmor,
						                    new string[] { "hostFolder" });
					//First I need to refer to a specific host then I need to refer to computer resource of the host because
					//resource pool, datastores are attributes of computer resource
					ManagedObjectReference hostReference = GetFirstDecendentMoRef(ref _service,ref _sic, dcmor, "HostSystem");
					ArrayList hosts = GetDecendentMoRefs(ref _service, ref _sic,
					                                     ocaryhost[0].obj, "ComputeResource",null);
					// Each datacenter is searched separately, so a caller may receive one
					// candidate per datacenter.
					string Hostname=(string)GetDynamicProperty(ref _service,ref _sic,hostReference,"name");
					//Find the compute resource which belongs to host that we are interested in
					ManagedObjectReference _computeResource=null;
					for (int k = 0; k <  hosts.Count; k++)
					{

						//Fetch host of the compute resource refers to
						ManagedObjectReference[] computehosts =
							(ManagedObjectReference[])GetDynamicProperty(ref _service,ref _sic,(ManagedObjectReference)hosts[k], "host");
						if(computehosts!=null){
							if(computehosts.Length >= 1){
								for (int l = 0; l <  computehosts.Length; l++)
								{

									if(((string)GetDynamicProperty(ref _service,ref _sic,computehosts[l],"name")).Equals(Hostname))
									{
										_computeResource	= (ManagedObjectReference)hosts[k];
										k=hosts.Count+1;
										l=computehosts.Length+1;
										break;
									}
								}
							}
						}
					}

					//Now get the resource pool from compute resource
					ObjectContent[] poolContainer =
						GetObjectProperties(ref _service,ref _sic, _sic.propertyCollector, _computeResource,
						                    new string[] { "resourcePool" });

					ManagedObjectReference poolReference = null;

					foreach (ObjectContent ch in poolContainer) {
						foreach (DynamicProperty p in ch.propSet) {
							poolReference	= (ManagedObjectReference)p.val;
							if(p.name.Equals("name")){
								string poolname=(string)p.val; //ResourcePool
							}
						}
					}

					// The ConfigTarget, built for the matched compute resource and host, lists the
					// datastores that host can use, with a summary for each.
					ConfigTarget configTarget = getConfigTargetForHost(ref _service,ref _sic, _computeResource, hostReference);

					// Datastores are checked in list order. Example with vmdkbytes of 50 GB: a
					// store with 20 GB free is skipped, one with 80 GB free that is not accessible
					// is skipped by continue, and an accessible one with 60 GB free is chosen,
					// which ends the loop. With vmdkbytes of 0, the first accessible store
					// qualifies.
					for (int d = 0; d < configTarget.datastore.Length; d++)
					{
						DatastoreSummary dssummary = configTarget.datastore[d].datastore;

						long freespaceatdatastore=dssummary.freeSpace;

						// datastoreName in these traces still holds the previous pick or an empty
						// string, because it is assigned only after a store qualifies.
						writetrace("Datastore name" + datastoreName + " Freespace ::" +
						           freespaceatdatastore.ToString());
						writetrace("Datastore name" + datastoreName + " vmdkbytes ::" + vmdkbytes.ToString());



						if(freespaceatdatastore>=vmdkbytes)
						{
							writetrace("Datastore space is available");
							if (!dssummary.accessible)
								continue;
							datastoreName = dssummary.name;
							writetrace("Datastore name" + datastoreName);
							ht.Add(datastoreName,datastoreName);
							break;
						}
						else
						{
							writetrace("Datastore space is lessthan vmdkbytes");
						}
					}
				}
				try{
					_service.Logout(_sic.sessionManager);
				}catch(Exception ex){
					writetrace("Error in Logout" + ex.ToString());
				}
			}catch(Exception ex){
				writetrace("Error in get_Datastorename" + ex.ToString());
			}
			return ht;
		}

		/// <summary>
		/// Returns false when either table is empty or the counts differ. Otherwise it looks up
		/// each key of vmdk in currentvmdk and stops with false at the first key that is absent or
		/// maps to an empty string. Equal counts plus all keys present mean the two key sets match.
		/// </summary>
		public bool find_vmdk(Hashtable vmdk, Hashtable currentvmdk)
		{
			try{
				writetrace("Entered find_vmdk");
				bool found=false;
				if(vmdk.Count==0)
				{
					writetrace(" find_vmdk not found in backup vmdk.Count 0 ");
					found=false;
					return found;
				}
				if(currentvmdk.Count==0)
				{
					writetrace(" find_vmdk not found in currentvmdk currentvmdk.Count 0 ");
					found=false;
					return found;
				}
				if(vmdk.Count!=currentvmdk.Count)
				{
					found=false;
					writetrace(" find_vmdk count different in vmdk.Count and currentvmdk.Count ");
					writetrace(" find_vmdk count different in vmdk.Count" + vmdk.Count.ToString());
					writetrace(" find_vmdk count different in currentvmdk.Count" + currentvmdk.Count.ToString());
					return found;
				}
				try{
					foreach (DictionaryEntry mydic in vmdk) {

						try{
							writetrace("Entered find_vmdk dictionary " + mydic.Key.ToString());
							// The Hashtable indexer returns null for a missing key instead of
							// throwing, so a missing key shows up as null below.
							string value=(string)currentvmdk[mydic.Key];

							if(value==null)
							{
								writetrace("Entered find_vmdk null");
								found=false;
								break;
							}
							if(value=="")
							{
								found=false;
								break;
							}
							writetrace("Entered find_vmdk true" + value);
							found=true;
						}
						catch(Exception ex)
						{
							writetrace("Entered find_vmdk false");
							found=false;
						}

					}
				}
				catch(Exception ex){}
				return found;
			}catch(Exception ex){
				writetrace("Error find_vmdk " + ex.ToString());
			}
			return false;
		}

		/// <summary>
		/// Maps each old disk path to a new one on the given datastore inside the newvm folder. For
		/// example, "[ds1] web/web.vmdk" with datastore "ds2" and newvm "web_2": the first '/' is
		/// at index 9, so the result is "[ds2] web_2/web.vmdk". Paths with no '/', or with '/'
		/// first, are left out of the result.
		/// </summary>
		public Hashtable replace_datasteore(string[] oldvmdk, string datastore, string newvm)
		{
			writetrace("entered replace_datasteore");
			string []vmdk=new string[oldvmdk.Length];
			int length=0;
			for (int i=0;i<oldvmdk.Length;i++)
			{
				string []olddat=oldvmdk[i].Split('\u0006');
				if(olddat.Length>=1)
				{
					writetrace("splitting " + olddat[0]);
					vmdk[length]=olddat[0];
					length=length+1;
				}
			}
			string []tempvmdk=new string [oldvmdk.Length];
			Hashtable newvmdk=new Hashtable();
			try{
				for(int j=0;j<vmdk.Length;j++)
				{
					int path=vmdk[j].IndexOf('/');
					if(path>0)
					{
						tempvmdk[j]="["+ datastore+ "]" + " " + newvm +"/" + vmdk[j].Substring(path+1);
						writetrace("Adding new vmdk to hashtable"+ tempvmdk[j]);
						writetrace("Adding new vmdk to hashtable tempvmdk[i]"+ tempvmdk[j]);
						// A repeated old path makes Add throw. The catch traces it and returns the
						// pairs added up to that point.
						newvmdk.Add(vmdk[j],tempvmdk[j]);
					}
				}
			}catch(Exception ex){
				writetrace("Error replace_datasteore" + ex.ToString());
			}
			return newvmdk;
		}

		/// <summary>
		/// Reads optional settings from arguments and looks up whether a VM named vmname exists. A
		/// powered-on VM stops the method with poweron set. An existing VM with the same disk set
		/// leaves everything unchanged. Otherwise a datastore is chosen and a VM is created, named
		/// vmname or, if that name is taken, vmname with a suffix. The chosen datastore, the final
		/// name and the disk path map are returned through the ref parameters.
		/// </summary>
		public void create_vm(string ipaddress, string username, string password, string port, string vmname, string[] vmdk, ref string datastore,
		                      ref Hashtable newvmdk, ref string new_vmname, ref string poweron, ref string error_create, ref Hashtable arguments)
		{
			try{
				writetrace("Entered create_vm");
				long vmdkbytes=0;
				string guestid="";
				int memory_inmb=0;
				string scscicontroller="";
				int numcpu=1;
				string network_adapter="virtuale1000";
				string network_adapter1="";
				string firmware="";
				int videonumdisplay=0;
				long videoramsize=0;
				long videographicsmemory=0;
				bool bvideoramsizespecified=false;
				bool bvideo3dsupport=false;
				string svideo3drender="";
				bool bvideo3graphicsmemory=false;
				// Unboxing needs the exact stored type. An int stored under "vmdkbytes" fails the
				// (long) cast and gives 0. A missing key returns null, which also throws on
				// unboxing and falls back. For string settings, a missing key gives null and ??
				// supplies the default.
				try {vmdkbytes=(long)arguments["vmdkbytes"];}catch(Exception ex) {vmdkbytes=0;}
				try {guestid=(string)arguments["guestid"] ?? "";}catch(Exception ex) {guestid="";}
				try {memory_inmb=(int)arguments["memeory_inmb"];}catch(Exception ex) {memory_inmb=0;}
				try {scscicontroller=(string)arguments["scscicontroller"] ?? "";}catch(Exception ex) {scscicontroller="";}
				try {network_adapter=(string)arguments["network_adapter"] ?? "virtuale1000";}catch(Exception ex) {network_adapter="virtuale1000";}
				try {network_adapter1=(string)arguments["network_adapter1"] ?? "";}catch(Exception ex) {network_adapter1="";}
				try {firmware=(string)arguments["firmware"] ?? "";}catch(Exception ex) {firmware="";}
				try {videonumdisplay=(int)arguments["videonumdisplay"];}catch(Exception ex) {videonumdisplay=0;}
				try {videoramsize=(long)arguments["videoramsize"];}catch(Exception ex) {videoramsize=0;}
				try {videographicsmemory=(long)arguments["videographicsmemory"];}catch(Exception ex) {videographicsmemory=0;}
				try {bvideoramsizespecified=(bool)arguments["bvideoramsizespecified"];}catch(Exception ex) {bvideoramsizespecified=false;}
				try {bvideo3dsupport=(bool)arguments["bvideo3dsupport"];}catch(Exception ex) {bvideo3dsupport=false;}
				try {svideo3drender=(string)arguments["svideo3drender"] ?? "";}catch(Exception ex) {svideo3drender="";}
				ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertifications;

				System.Net.ServicePointManager.DefaultConnectionLimit = 99;
				ServicePointManager.ServerCertificateValidationCallback
					+= (sender, cert, chain, sslPolicyErrors) => true;
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11| SecurityProtocolType.Tls12;
				writeconfig();

				try{
					Hashtable ht_vmnames=new Hashtable();
					Hashtable hvmpower=new Hashtable() ;
					Hashtable backupvmdk=new Hashtable();
					Hashtable existingvmdk=new Hashtable();
					string serverversion="";
					string listerror="";

					bool vmfound=false;
					bool found_ht_vmnames=false;
					string previousvmpath="";
					GetVMwaremachines_forvmcreation(ipaddress,username,password,port,ref ht_vmnames,ref hvmpower,ref listerror,ref serverversion);

					try{
						// An absent name yields null and both flags stay false. For a present
						// name, a missing power entry makes Length throw. The catch then clears
						// vmfound while found_ht_vmnames stays true, which leads to creation under
						// a suffixed name.
						previousvmpath=(string)ht_vmnames[vmname];
						if(previousvmpath==null)
						{
							found_ht_vmnames=false;
							vmfound=false;
						}
						else
						{
							vmfound=true;
							found_ht_vmnames=true;
							string powerdetails=(string)hvmpower[vmname];
							if(powerdetails.Length>0 && powerdetails.ToLower()=="poweredon")
							{
								poweron="poweredon";
								error_create="Virtual machine  is Poweredon state";
								return;
							}
						}
					}catch(Exception ex){
						vmfound=false;
					}

					if(vmfound && previousvmpath.Length>0)
					{
						char delimiter='\u0006';
						string[] olddisks;
						olddisks=previousvmpath.Split(delimiter);
						if(olddisks.Length!=0)
						{
							writetrace("VMDK SPLIT 1");
							for (int i=0;i<olddisks.Length;i++)
							{
								writetrace("VMDK SPLIT 1" + olddisks[i]);
								existingvmdk.Add(olddisks[i],olddisks[i]);

							}
						}
						if(vmdk.Length!=0)
						{
							for(int j=0;j<vmdk.Length;j++)
							{
								string []vmdkparts=vmdk[j].Split('\u0006');
								if(vmdkparts.Length>=1)
								{
									writetrace("VMDK SPLIT 2" + vmdkparts[0]);
									backupvmdk.Add(vmdkparts[0],vmdkparts[0]);
								}
								else{
									writetrace("VMDK SPLIT 2 ELSE" + vmdk[j]);
									backupvmdk.Add(vmdk[j],vmdk[j]);
								}
							}
						}
						// True means the existing VM already holds the backup's disk set. In that
						// case no datastore, VM or newvmdk is produced, and error_create stays as
						// passed in.
						vmfound=find_vmdk(backupvmdk,existingvmdk);
					}
					
					if(vmfound==false) //if vm exists we do not need to get the datastore
					{
						writetrace(" find_vmdk false creating new vm");
						// The table may hold one name per datacenter. The loop keeps the last key
						// enumerated, and Hashtable enumeration order is not defined. datastore is
						// assigned even when no store was found.
						Hashtable ht_datastore=get_datastorename(ipaddress,username,password,port,vmdkbytes);
						string availabledatastore="";
						foreach (var key in ht_datastore.Keys) {
							availabledatastore =(string)key;
						}
						datastore=availabledatastore;
						if(availabledatastore=="")
						{
							writetrace("Unable to find the datastore to create the vm");
							error_create="Unable to find the datastore to create the vm,Please check for permissions and freespace";
							return;
						}
						if(found_ht_vmnames==false)
						{
							create_vmspecific(ipaddress,username,password,port,vmname,availabledatastore,vmdk,ref error_create,vmdkbytes,
							                  guestid,memory_inmb,scscicontroller,numcpu,network_adapter,network_adapter1,firmware,videonumdisplay,
							                  videoramsize,videographicsmemory,bvideoramsizespecified,bvideo3dsupport,svideo3drender,bvideo3graphicsmemory);
							new_vmname=vmname;
						}
						else
						{
							// The name is taken but the disks differ, so an underscore and the
							// current tick count are appended to get a new name.
							string new_vmname1=vmname + "_" + System.DateTime.Now.Ticks.ToString();
							create_vmspecific(ipaddress,username,password,port,new_vmname1,availabledatastore,vmdk,ref error_create,vmdkbytes,
							                  guestid,memory_inmb,scscicontroller,numcpu,network_adapter,network_adapter1,firmware,videonumdisplay,
							                  videoramsize,videographicsmemory,bvideoramsizespecified,bvideo3dsupport,svideo3drender,bvideo3graphicsmemory);
							new_vmname=new_vmname1;
						}

						// Runs whether or not create_vmspecific left an error in error_create, so
						// the caller should check error_create before using newvmdk.
						newvmdk=replace_datasteore(vmdk,availabledatastore,new_vmname);
					}
				}catch(Exception ex){
					writetrace("Error create_vm 1" + ex.ToString());
				}

			}catch(Exception ex){
				writetrace("Error create_vm" + ex.ToString());
			}

		}

		/// <summary>
		/// Returns a table mapping each VM's name to its managed object ID string (the reference's
		/// Value). A login failure is swallowed. A failing entry, such as a repeated name whose Add
		/// throws, is traced and skipped, so the first VM with a given name is kept.
		/// </summary>
		public Hashtable CLONE_MOREF_all(string ipaddress,string username,string password,string port,string vmname,
		                                 string vmxpath)
		{
			Hashtable ht=new Hashtable();
			try{
				writetrace(" entered CLONE_MOREF_all");
				System.Net.ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertifications;

				System.Net.ServicePointManager.DefaultConnectionLimit = 99;
				ServicePointManager.ServerCertificateValidationCallback
					+= (sender, cert, chain, sslPolicyErrors) => true;
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11| SecurityProtocolType.Tls12;
				writeconfig();
				VimService _service;
				ManagedObjectReference _svcRef;
				writetrace("Connection started");
				_svcRef = new ManagedObjectReference();
				_svcRef.type = "ServiceInstance";
				_svcRef.Value = "ServiceInstance";
				_service = new VimService();
				_service.Timeout = 60000000;
				_service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim()  + "/sdk";
				_service.CookieContainer = new System.Net.CookieContainer();
				ServiceContent _sic = _service.RetrieveServiceContent(_svcRef);
				try{
					_service.Login(_sic.sessionManager, username, password, null);
				}catch(Exception ex){
					ex.ToString();
				}
				foreach (ObjectContent oc in getvirtualmachinesproperties(ref _service, ref _sic)) {
					try{
						ManagedObjectReference virtualmachine=oc.obj;
						DynamicProperty[] data=oc.propSet;
						string machinename="";
						// A VM whose content has no "name" property is keyed by an empty string.
						foreach (DynamicProperty pv in data) {
							if(pv.name.Equals("name"))
							{
								machinename=(string)pv.val;
							}
						}
						ht.Add(machinename,virtualmachine.Value);
					}catch(Exception ex){
						writetrace(" Error CLONE_MOREF_all inside" + ex.ToString());
					}
				}
				try{
					_service.Logout(_sic.sessionManager);
				}catch(Exception ex){
					writetrace("Error in Logout" + ex.ToString());
				}

			}catch(Exception ex){
				writetrace(" Error CLONE_MOREF_all" + ex.ToString());
			}
			return ht;
		}
		public string getThumbprint(string Serverip)
		{
			string str_return="";
			try{
				writetrace("Entered getThumbprint");
				string errorActionPreference = "$ErrorActionPreference =\"SilentlyContinue\"";
				string warningActionPreference = "$WarningActionPreference =\"SilentlyContinue\"";
				string function_get = @"Function Get-SSLThumbprint {
                param(
                [Parameter(
                Position=0,
                Mandatory=$true,
                ValueFromPipeline=$true,
                ValueFromPipelineByPropertyName=$true)
                ]
                [Alias('FullName')]
                [String]$URL
                )";
				// typeBlob opens a here-string for add-type, and the separate "\"@" line written
				// later closes it. PowerShell ends a here-string only at a line that begins with
				// its closing quote and @.
				string typeBlob = "add-type -ignorewarnings @\"";

				string policyClass = @"
                using System.Net;
                using System.Security.Cryptography.X509Certificates;

                    public class IDontCarePolicy : ICertificatePolicy {
                    public IDontCarePolicy() {}
                    public bool CheckValidationResult(
                        ServicePoint sPoint, X509Certificate cert,
                        WebRequest wRequest, int certProb) {
                        return true;
                    }
                }";

				// The script ends without a closing parenthesis so that requestUrl, written on the
				// same line, completes the WebRequest.Create call with $URL.
				string policyRequest = @"

                [System.Net.ServicePointManager]::CertificatePolicy = new-object IDontCarePolicy

                # Need to connect using simple GET operation for this to work
                #Invoke-RestMethod -Uri $URL -Method Get | Out-Null
                 $ENDPOINT_REQUEST = [System.Net.WebRequest]::Create(";



				string requestUrl = "\"$URL\")";
				string getResponse = "$ENDPOINT_REQUEST.GetResponse()";

				// The pattern '(..(?!$))' adds a colon after every two characters except the final
				// pair. For example, "A1B2C3" becomes "A1:B2:C3".
				string returnThumbprint = @"
                $SSL_THUMBPRINT = $ENDPOINT_REQUEST.ServicePoint.Certificate.GetCertHashString()

                return $SSL_THUMBPRINT -replace '(..(?!$))','$1:'
                }";

				string startupPath=Application.StartupPath;
				string filename=startupPath + "\\Thumbprint.ps1";
				// Any earlier script is deleted first. If the delete fails, the StreamWriter
				// constructor overwrites the file anyway.
				if(File.Exists(filename))
				{
					try{
						File.Delete(filename);
					}catch{}
				}
				StreamWriter sw=new StreamWriter(filename);
				if(sw!=null)
				{
					sw.WriteLine(errorActionPreference);
					sw.WriteLine(warningActionPreference);
					sw.WriteLine(function_get);
					sw.WriteLine(typeBlob + policyClass);
					sw.WriteLine("\"@");
					sw.WriteLine(policyRequest + requestUrl);
					sw.WriteLine(getResponse);
					sw.WriteLine(returnThumbprint);
					// Single quotes are doubled so that an apostrophe in Serverip stays inside the
					// PowerShell single-quoted literal. A null Serverip becomes an empty host.
					sw.WriteLine("$vcurl ='https://" + (Serverip ?? "").Replace("'", "''") + "'");
					sw.WriteLine("Get-SSLThumbprint $vcurl");
					sw.Close();
				}
				Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
				runspace.Open();

				try {
					RunspaceInvoke  scriptInvoker =  new RunspaceInvoke(runspace);
					// Sets the execution policy inside this runspace so the locally written,
					// unsigned script can run. A failure is only traced, and the script is still
					// invoked.
					scriptInvoker.Invoke("Set-ExecutionPolicy RemoteSigned");
				}
				catch (Exception ex) {
					writetrace("Exception in runspace scriptInvoker " + ex.ToString());

				}

				Pipeline pipeline = runspace.CreatePipeline();
				// A Command built from a file path runs that script. The -Force and ErrorAction
				// entries are passed to it as parameters.
				Command scriptfile =new Command(filename);
				scriptfile.Parameters.Add("-Force", "");
				scriptfile.Parameters.Add("ErrorAction","SilentlyContinue");
				pipeline.Commands.Add(scriptfile);
				pipeline.Commands.Add(scriptfile);

				try{
					// Each output object overwrites str_return, so the last value the pipeline
					// returns is the one passed back.
					foreach ( PSObject thumbprint in pipeline.Invoke()) {
						str_return=thumbprint.ToString();
						writetrace("Exception in runspace sThumbprint " + str_return);
					}
				}catch(Exception ex){
					writetrace("errorline1 in get_thumbprint ::" + ex.ToString());
				}
				// The runspace is closed here on the normal path, after the pipeline output has
				// been read.
				runspace.Close();
			}catch(Exception ex){
				writetrace("errorline2 in get_thumbprint ::" + ex.ToString());
			}
			return str_return;
		}
	}
}
