/*
 * Backs up the disks of one virtual machine through the VIM web service proxy, from a host or a
 * management server. The machine is chosen by its exact .vmx datastore path. Vm_backup logs in,
 * picks a helper-tool folder from the first three characters of the server version, takes a
 * snapshot and reads the disk list from the snapshot's configuration. It then chooses a full copy
 * or a change-based copy for the disks. Each disk is copied by starting an external vmdisk tool,
 * polling it until it exits and then checking the first line of an Inc_stat.txt status file.
 * Results and device details go to backup.ini in a per-VM folder, source and VM lists go to
 * viminfo.ini in the backup root, and finally the snapshot is deleted and the session logged out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vim25Api;
using System.Net;

using System.Collections;

using System.IO;
using System.Reflection;

using Microsoft.Win32;
using System.Management.Automation;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;




namespace VmwareBackup
{
    public partial class Vmware
    {
        /// <summary>
        /// Failures are reported only through error, which is overwritten with a message or
        /// exception text and never reset to empty here, so a caller should clear it before the
        /// call. When vcenterip is non-null, the VM is searched inside the datacenter named
        /// vmcentername, and the per-VM folder and INI sections are keyed by vmcentername and
        /// vcenterip; otherwise ipaddress is used for both. vmdkpath is reassigned per disk before
        /// it is ever read, so the value passed in has no effect.
        /// </summary>
        public void Vm_backup(string ipaddress, string username, string password, string port, string vmname, string vmxpath, string vmdkpath, string backupfolder, string cmdline, ref string error, string vmcentername = null, string vcenterip=null)
        {
            // Set once a listed VM matches vmxpath. If it is still false after the outer try, the
            // closing block records a failure status for the VM and rewrites error as a not-found
            // or connection message.
            bool found_vm = false;
            try
            {
                writetrace("Entered Vm_backup");
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(AcceptAllCertifications);
                // ServicePointManager settings are process-wide, so this limit and the protocol
                // setting below also apply to any other HTTP calls made by the same process.
                ServicePointManager.DefaultConnectionLimit = 99;
                ServicePointManager.ServerCertificateValidationCallback += delegate (object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) { return true; };
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                ServicePointManager.CertificatePolicy = new CertPolicy();

                try
                {
                    RegistryKey vddkkey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\VMware, Inc.\VMware Virtual Disk Development Kit");
                    vddkkey.SetValue("VerifySSLCertificates", 0);
                    vddkkey.Close();
                }
                catch (Exception)
                {
                }

                // Set when the user cancels during a disk copy. It stops the disk loop and skips
                // the viminfo.ini update, while the snapshot deletion at the end of the VM still
                // runs.
                bool operation_cancelled = false;
                // Starts as the folder of the running assembly; a version-specific subfolder and
                // Inc_stat.txt are appended below. After each tool run this path is checked to
                // decide whether the copy succeeded.
                string incstatfile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                VimService _service;

                // The root ServiceInstance reference. RetrieveServiceContent needs it to return
                // the session manager, the property collector and the "about" version info used by
                // every later call in this method.
                ManagedObjectReference svcRef = new ManagedObjectReference();
                ServiceContent _sic;
                string full_backupvmdkpath;


                // Only a default. Once the VM matches, it is replaced by the per-VM folder, and
                // then by the per-disk target file path built from that folder.
                full_backupvmdkpath = backupfolder;


                writetrace("Connection started");
                svcRef.type = "ServiceInstance";
                svcRef.Value = "ServiceInstance";
                _service = new VimService();
                // The proxy Timeout is in milliseconds, so 60000000 lets a single SOAP call run up
                // to 1000 minutes before it is abandoned; long-running task waits depend on this.
                _service.Timeout = 60000000;
                _service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk";
                // The session cookie returned by Login is stored here and sent on every later call
                // on _service. Without a container, each request would fall outside the logged-in
                // session.
                _service.CookieContainer = new CookieContainer();
                // A failure here, such as an unreachable address, is not caught locally. It
                // reaches the outermost catch, which copies the exception text into error; because
                // found_vm is still false, the closing block can then turn it into a connection
                // message.
                _sic = _service.RetrieveServiceContent(svcRef);
                try
                {
                    // A failed login returns at once with the server's message in error. The
                    // not-found block and the completion trace at the end of the method are
                    // skipped, and no logout is attempted because no session exists.
                    _service.Login(_sic.sessionManager, username, password, null);
                }
                catch (Exception e1)
                {
                    error = e1.Message;
                    writetrace("Error in Login" + e1.ToString());
                    return;
                }

                writetrace("Connected");
                // The about.version string, for example "6.7.0", drives every version branch below
                // through its first three characters, here "6.7".
                string vimversion = _sic.about.version;
                string vddkdllpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                vddkdllpath = vddkdllpath + @"\bin\vixDiskLib.dll";

             
                // This length test guards only the next assignment. The later Substring(0, 3)
                // calls are unguarded, so a version string shorter than three characters throws
                // there, and the outer catch reports it.
                if (vimversion.Length > 3)
                {
                    // sTraceinfo is a field shared with the rest of the partial class. It receives
                    // the version prefix before writeconfig is called.
                    sTraceinfo = vimversion.Substring(0, 3);
                }

                writeconfig();
                writetrace("Stared vmware Backup operation version number " + vimversion);
                writetrace("Stared vmware Backup operation wint new power implementation");
                writetrace("Stared vmware Backup operation");

                // Prefixes 6.5, 6.7, 7.0 and 8.0 use the tools in the "bin 6.5" folder; any other
                // prefix, for example "6.0" or "5.5", uses "bin". The same four-way test is
                // repeated wherever a command line, an executable or a status path is chosen, so a
                // newly supported version has to be added to each of them.
                if (vimversion.Substring(0, 3) == "6.5" || vimversion.Substring(0, 3) == "6.7" || vimversion.Substring(0, 3) == "7.0" || vimversion.Substring(0, 3) =="8.0")
                {
                    incstatfile += @"\bin 6.5\Inc_stat.txt";
                    vddkdllpath += @"\bin 6.5\vixDiskLib.dll";
                }
                else
                {
                    incstatfile += @"\bin\Inc_stat.txt";
                }
                
                // A status file left over from an earlier run would later be read as a successful
                // copy, so it is removed before anything starts. A failed delete is ignored.
                if (File.Exists(incstatfile))
                {
                    try
                    {
                        File.Delete(incstatfile);
                    }
                    catch
                    {
                    }
                   
                }

                // The library version check runs only when a file exists at vddkdllpath; if there
                // is none, no version requirement is enforced. When it runs, the FileVersion must
                // start with "6.5.0" for server prefixes 6.5 and 6.7, and with "5.5.1" for every
                // other prefix, 7.0 and 8.0 included. A version string shorter than five
                // characters skips the test.
                if (File.Exists(vddkdllpath))
                {
                    string strFileVersion = FileVersionInfo.GetVersionInfo(vddkdllpath).FileVersion.ToString();

                    if (strFileVersion.Length >= 5)
                    {
                        string versionprefix = vimversion.Substring(0, 3);

                        if (versionprefix == "6.5"|| versionprefix == "6.7")
                        {
                            if (strFileVersion.Substring(0, 5) != "6.5.0")
                            {
                                // A mismatch returns without setting error and without logging
                                // out. The not-found handling and the completion trace are skipped
                                // too, so a caller learns of it only through the trace.
                                writetrace("VDDK Mismatch : VDDK version=" + strFileVersion + " VM Version " + vimversion);
                                return;
                            }
                        }
                        else
                        {
                            if (strFileVersion.Substring(0, 5) != "5.5.1")
                            {
                                writetrace("VDDK Mismatch : VDDK version=" + strFileVersion + " VM Version " + vimversion);
                                return;
                            }
                        }
                    }
                }


                writetrace("Version of vmware/Vcenter + " + vimversion);
                writetrace("vmname in vm_backup + " + vmname);
                writetrace("vmxpath in vm_backup" + vmxpath);


                try
                {
                    Hashtable htPATH_DSK = new Hashtable();
                    Hashtable htPATH_CID = new Hashtable();
                    Hashtable htPATH_DSNAME = new Hashtable();

                    bool vcbackup = false;
                    string vmdkarray = "";

                    if (vcenterip != null)
                    {
                        vcbackup = true;
                    }

                    // The direct-host path returns one array of VM property contents; the
                    // datacenter path returns one array per datacenter. Wrapping the single array
                    // into datacenter_list lets one nested loop serve both cases.
                    ObjectContent[] vmpro_list = null;
                    List<ObjectContent[]> datacenter_list = new List<ObjectContent[]>();


                    if (!vcbackup)
                    {
                        writetrace("vmxpath in vm_backup vcentre is false");
                        vmpro_list = getvirtualmachinesproperties(ref _service, ref _sic);
                    }
                    else
                    {
                        writetrace("listing  in vm_backup vcentre true");
                        writetrace("listing  in vm_backup vcentre name true" + vmcentername);
                        datacenter_list = getDCmachinesproperties(ref _service, ref _sic, vmcentername);
                    }

                    if (!vcbackup)
                    {
                        datacenter_list.Add(vmpro_list);
                    }
                   
                    // Each nesting level has its own catch. An exception in one VM is stored in
                    // error and the next VM is tried; an exception while walking one datacenter's
                    // array is only traced.
                    foreach (ObjectContent[] vminfodc in datacenter_list)
                    {
                        try
                        {
                            foreach (ObjectContent vminfo in vminfodc)
                            {
                                try
                                {
                                    ManagedObjectReference vm = vminfo.obj;

                                    string changeId = "";
                                    bool canContinue = true;

                                    // The config is fetched for every listed VM, not just the
                                    // target, because the match is made on
                                    // config.files.vmPathName.
                                    VirtualMachineConfigInfo vmconfig = (VirtualMachineConfigInfo)GetDynamicProperty(ref _service, ref _sic, vm, "config");

                                    string vmpathname = vmconfig.files.vmPathName;
                                    writetrace("vmpathname in vm_backup" + vmpathname);
                                    if (vcenterip != null)
                                    {
                                        vcbackup = true;
                                    }

                                    // The match is an exact, case-sensitive comparison with a
                                    // datastore path such as "[ds1] vm/vm.vmx". The loop keeps
                                    // scanning after a match, so every VM with this path is
                                    // processed.
                                    if (vmpathname == vmxpath)
                                    {
                                        found_vm = true;
                                        ManagedObjectReference snapshotVm = null;
                                        ManagedObjectReference snap = null;

                                        writetrace("vmpathname compared vmpathname:: " + vmpathname + " vmxpath ::" + vmxpath);
                                        string thebackupfolder = "";

                                        if (vcenterip != null)
                                        {
                                            // Folder layout example: with vmcentername "DC1",
                                            // vcenterip "srvA" and vmname "web", the folder is
                                            // backupfolder\DC1\srvA web\. From a direct host
                                            // "hostA" it is backupfolder\hostA web\. The trailing
                                            // backslash lets "backup.ini" and disk file names be
                                            // appended directly.
                                            thebackupfolder = backupfolder + @"\" + vmcentername + @"\" + vcenterip + " " + vmname + @"\";
                                        }
                                        else
                                        {
                                            thebackupfolder = backupfolder + @"\" + ipaddress + " " + vmname + @"\";
                                        }

                                        // CreateDirectory does nothing when the folder already
                                        // exists, so repeated runs reuse the same folder and the
                                        // same backup.ini.
                                        System.IO.Directory.CreateDirectory(thebackupfolder);
                                        full_backupvmdkpath = thebackupfolder;

                                        try
                                        {
                                            // Any existing snapshot stops the backup of this VM:
                                            // the status becomes failure, EnableFullbkp is set to
                                            // true, and the loop moves to the next VM. The
                                            // snapshot creation and deletion below therefore do
                                            // not happen for it. If the snapshot query itself
                                            // throws, the check is skipped and the backup goes on.
                                            ObjectContent[] snapdata = GetObjectProperties(ref _service, ref _sic, null, vm, new String[] { "snapshot" });
                                            if ((snapdata != null) && (snapdata.Length != 0))
                                            {
                                                DynamicProperty[] snapdp = snapdata[0].propSet;
                                                if ((snapdp != null) && (snapdp.Length != 0))
                                                {
                                                    writetrace("Other Snapshots Found Skipping the backup ");
                                                    writetrace("Unable to continue the Backup operation:: " + vmname);
                                                    WritePrivateProfileString(vmname, "BackupStatus", "failure", (thebackupfolder + "backup.ini"));
                                                    error = "Snapshot failure ::other snapshots found,skipping the backup";
                                                    WritePrivateProfileString(vmname, "EnableFullbkp", "true", (thebackupfolder + "backup.ini"));
                                                    continue;
                                                }

                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }

                                        // When change tracking is off, it is switched on through a
                                        // reconfigure task. CBTspec is read before waiting on that
                                        // task, and if an earlier run recorded "success",
                                        // EnableFullbkp is set to true at once. After the task
                                        // succeeds, CBTspec is recorded, the config is re-read and
                                        // EnableFullbkp is set again. A snapshot named "EnableCBT"
                                        // is then created and handed to delete_snapshot along with
                                        // the same connection details. Any failure in this block
                                        // is traced and the backup continues.
                                        if ((!vmconfig.changeTrackingEnabled))
                                        {
                                            try
                                            {
                                                VirtualMachineConfigSpec vmconfigspec = new VirtualMachineConfigSpec();
                                                vmconfigspec.changeTrackingEnabled = true;
                                                vmconfigspec.changeTrackingEnabledSpecified = true;

                                                ManagedObjectReference cbttask = _service.ReconfigVM_Task(vm, vmconfigspec);
                                                StringBuilder result = new StringBuilder(255);
                                                GetPrivateProfileString(vmname, "CBTspec", "", result, 255, thebackupfolder + @"backup.ini");
                                                if (result.ToString().ToLower() == "success")
                                                {
                                                    WritePrivateProfileString(vmname, "EnableFullbkp", "true", (thebackupfolder + "backup.ini"));
                                                }


                                                // WaitForTask reports through its return value and
                                                // through error. The result is lowercased and
                                                // compared with one fixed literal, and any other
                                                // outcome is only traced as a failure without
                                                // stopping the backup.
                                                string result1 = WaitForTask(ref _service, ref _sic, cbttask, ref error);
                                                if (result1.ToLower().Equals("sucess"))
                                                {
                                                    writetrace("Successfully Enabled CBT Technology");
                                                    WritePrivateProfileString(vmname, "CBTspec", "success", (thebackupfolder + "backup.ini"));
                                                    vmconfig = (VirtualMachineConfigInfo)GetDynamicProperty(ref _service, ref _sic, vm, "config");
                                                    WritePrivateProfileString(vmname, "EnableFullbkp", "true", (thebackupfolder + "backup.ini"));
                                                    try
                                                    {
                                                        ManagedObjectReference snapshotTask1 = _service.CreateSnapshot_Task(vm,
                                                       "EnableCBT",
                                                       "EnableCBT",
                                                       false,
                                                       false);
                                                        result1 = WaitForTask(ref _service, ref _sic, snapshotTask1, ref error);

                                                        if (result1.ToLower().Equals("sucess"))
                                                        {
                                                            writetrace("Create Snapshot success for CBT");
                                                            delete_snapshot(ipaddress, username, password, port, vmname, vmxpath, "EnableCBT", ref error, vmcentername);
                                                        }
                                                        else
                                                        {
                                                            writetrace("Create Snapshot failed for CBT");
                                                        }

                                                    }
                                                    catch (Exception createsnap)
                                                    {
                                                        writetrace("Snapshot creation failed for CBT " + createsnap.ToString());

                                                    }

                                                }
                                                else
                                                {
                                                    writetrace("Failed to enable CBT Technology");
                                                }
                                            }
                                            catch (Exception cbtex)
                                            {
                                                writetrace("Failed to reconfigure CBT::" + cbtex.ToString());
                                            }
                                        }
                                        // The VM's managed object ID. The 6.5-family tool receives
                                        // it as "-vm moref=..." in both the full and the
                                        // incremental command line.
                                        string vmmoref = vm.Value;

                                        // Ticks makes the name differ between runs; it reads "ID_"
                                        // followed by digits. The same name is passed to
                                        // delete_snapshot once this VM is done.
                                        string snapshotname = "ID_" + System.DateTime.Now.Ticks.ToString();
                                        ManagedObjectReference snapshotTask = null;
                                        try
                                        {
                                            // The arguments are name, description, memory and
                                            // quiesce. Both flags are false, so the snapshot holds
                                            // neither memory state nor a quiesced guest file
                                            // system.
                                            snapshotTask = _service.CreateSnapshot_Task(vm,
                                           snapshotname,
                                           snapshotname,
                                           false,
                                           false
                                           );
                                            string snapshotresult = WaitForTask(ref _service, ref _sic, snapshotTask, ref error);
                                            if (snapshotresult.ToLower().Equals("sucess"))
                                            {
                                                writetrace("Successful creation of Snapshot ");

                                            }
                                            else
                                            {
                                                writetrace("Unable to continue the Backup operation due to snapshot creation failure:: " + error);
                                                error = "Unable to create the snapshot, Please check the configuration settings of vmware ";
                                                canContinue = false;

                                            }

                                            // When the task result is not the success value, the
                                            // VM is marked failed and the loop moves to the next
                                            // VM. The snapshot deletion at the end of the VM is
                                            // not reached.
                                            if ((canContinue == false) || (snapshotTask == null))
                                            {
                                                WritePrivateProfileString(vmname, "BackupStatus", "failure", (thebackupfolder + "backup.ini"));
                                                continue;
                                            }

                                            // The finished task's info supplies the VM reference
                                            // (entity) and the new snapshot reference (result).
                                            // QueryChangedDiskAreas needs both in the incremental
                                            // branch. A cast failure is ignored and leaves them
                                            // null.
                                            foreach (TaskInfo taskinfo in getProperties(ref _sic, ref _service, snapshotTask, new string[] { "info" }))
                                            {
                                                try
                                                {
                                                    snapshotVm = taskinfo.entity;
                                                    snap = (ManagedObjectReference)taskinfo.result;
                                                }
                                                catch (Exception)
                                                {
                                                }

                                            }
                                        }
                                        catch (Exception createsnapshot)
                                        {
                                            writetrace("Snapshot creation failed:: " + createsnapshot.ToString());
                                            writetrace("Unable to continue the Backup operation:: ");
                                            canContinue = false;

                                            // A failure is recognised as license-related by the
                                            // text "current license" in the exception and gets its
                                            // own message; every other failure gets a general
                                            // configuration message.
                                            if (createsnapshot.ToString().ToLower().Contains("current license"))
                                            {
                                                error = "Snapshot creation failed, Please check the license of vmware for creation of snapshot";
                                            }
                                            else
                                            {
                                                error = "Snapshot creation failed, Please check configuration settings of vmware";
                                            }

                                        }
                                        // This test is also reached after the catch above, so a
                                        // snapshot call that threw skips this VM the same way.
                                        if ((canContinue == false) || (snapshotTask == null))
                                        {
                                            continue;

                                        }
                                        VirtualMachineConfigInfo vmconfig_ = null;
                                        // The device list comes from the snapshot's configuration,
                                        // not the live VM's, so disk files and change IDs describe
                                        // the state captured by the snapshot. If the task info
                                        // yields no entry, vmconfig_ stays null, the next line
                                        // throws, and the per-VM catch reports it.
                                        foreach (TaskInfo taskinfo in getProperties(ref _sic, ref _service, snapshotTask, new string[] { "info" }))
                                        {
                                            ManagedObjectReference snapshotmor = (ManagedObjectReference)taskinfo.result;
                                            vmconfig_ = (VirtualMachineConfigInfo)GetDynamicProperty(ref _service, ref _sic, snapshotmor, "config");
                                        }

                                        VirtualDevice[] vd = vmconfig_.hardware.device;

                                        // These hardware details are gathered from the device loop
                                        // and written to backup.ini after each full-backup disk.
                                        // When a device is absent, the default stays; for example,
                                        // numDisplays remains 0 without a video card.
                                        string scsivalue = "";
                                        string networkadapter = "";
                                        string networkadapter1 = "";
                                        string firmware = "";
                                        int numDisplays = 0;
                                        long videoRamSizeInKB = 0;
                                        long graphicsMemorySizeInKB = 0;
                                        bool videoram = false;
                                        bool video3d = false;

                                        string video3drender = "";
                                        bool graphicsMemorySizeInKBSpecified = false;

                                        firmware = vmconfig_.firmware;


                                        // Every device goes through one try whose catch is empty.
                                        // A device without a label, with a backing that is not
                                        // file-based (the backing cast throws), or with any other
                                        // failing step is skipped silently, so only file-backed
                                        // devices reach the disk handling.
                                        for (int i = 0; (vd != null) && (i < vd.Length); i++)
                                        {
                                            try
                                            {
                                                try
                                                {
                                                    // Only the device labelled "scsi controller 0" when
                                                    // lowercased is recorded, and its summary text is
                                                    // stored. This check has its own catch, so a failure
                                                    // here is traced instead of skipping the device.
                                                    if (vd[i].deviceInfo.label.ToLower().Equals("scsi controller 0"))
                                                    {
                                                        scsivalue = vd[i].deviceInfo.summary;
                                                        writetrace("scsicontroller value " + scsivalue);
                                                    }
                                                }
                                                catch (Exception scsierror)
                                                {
                                                    writetrace("scsicontroller Error" + scsierror.ToString());
                                                }




                                                String devicelabel = vd[i].deviceInfo.label;

                                                if (devicelabel.ToLower().Contains("network adapter 1"))
                                                {

                                                    // The stored value is the proxy class name of the
                                                    // device, such as VirtualVmxnet3 or VirtualE1000,
                                                    // not its label text.
                                                    networkadapter = vd[i].GetType().Name;


                                                    writetrace("network adapter 1 " + networkadapter);

                                                }

                                                if (devicelabel.ToLower().Contains("network adapter 2"))
                                                {

                                                    networkadapter1 = vd[i].GetType().Name;


                                                    writetrace("network adapter 2 " + networkadapter1);

                                                }

                                                // The cast assumes the device labelled as a video
                                                // card is a VirtualMachineVideoCard. The Specified
                                                // flags record whether the server sent the optional
                                                // size fields, so a zero size can be told apart from
                                                // an absent one.
                                                if (vd[i].deviceInfo.label.ToLower().Contains("video card"))
                                                {
                                                    VirtualMachineVideoCard videocard = (VirtualMachineVideoCard)vd[i];

                                                    numDisplays = videocard.numDisplays;

                                                    videoRamSizeInKB = videocard.videoRamSizeInKB;
                                                    graphicsMemorySizeInKB = videocard.graphicsMemorySizeInKB;
                                                    videoram = videocard.videoRamSizeInKBSpecified;
                                                    video3d = videocard.enable3DSupport;
                                                    video3drender = videocard.use3dRenderer;
                                                    graphicsMemorySizeInKBSpecified = videocard.graphicsMemorySizeInKBSpecified;

                                                }

                                                VirtualDeviceBackingInfo backing = vd[i].backing;
                                                // For a device whose backing is not file-based, or
                                                // is null, this line throws, and the device is
                                                // dropped through the empty catch of the loop.
                                                String fn = ((VirtualDeviceFileBackingInfo)backing).fileName;
                                                // Disk files are recognised only by a ".vmdk"
                                                // suffix, compared case-insensitively.
                                                if (fn.ToLower().EndsWith(".vmdk"))
                                                {
                                                    VirtualDiskFlatVer2BackingInfo fileBacking = backing as VirtualDiskFlatVer2BackingInfo;

                                                    // The VM's datastores are listed and each one's
                                                    // summary fetched. The datastore whose "[name]"
                                                    // prefix starts the current file path is kept; for
                                                    // example, "[ds1] vm/vm.vmdk" yields "ds1". With no
                                                    // match, dsname stays "", and with several matches
                                                    // the last one wins.
                                                    object[] props = getProperties(ref _sic, ref _service, vm, new string[] { "datastore" });
                                                    string dsname = "";
                                                    foreach (ManagedObjectReference d in props[0] as ManagedObjectReference[])
                                                    {
                                                        ObjectContent[] results = GetObjectProperties(ref _service, ref _sic, _sic.propertyCollector, d, new String[]
                                                         {
                                                           "summary"
                                                         });
                                                        DatastoreSummary summary = results[0].propSet[0].val as DatastoreSummary;
                                                        if (fn.StartsWith("[" + summary.name + "]"))
                                                            dsname = summary.name;
                                                    }


                                                    // The change ID comes from the disk's top backing,
                                                    // before the walk to the parent. changeId is one
                                                    // variable for the whole VM, so after the loop it
                                                    // holds the value of the last disk handled, and the
                                                    // full-or-incremental choice tests only that value.
                                                    changeId = fileBacking == null ? null : fileBacking.changeId;
                                                    writetrace("change id " + changeId);

                                                    // Follows the parent chain to its end so fn names
                                                    // the base disk. For example, "[ds1]
                                                    // vm/vm-000001.vmdk" with parent "[ds1] vm/vm.vmdk"
                                                    // ends as "[ds1] vm/vm.vmdk". That base path becomes
                                                    // the key in htPATH_CID and htPATH_DSNAME. The 1 ms
                                                    // sleep only yields the thread on each step.
                                                    if (fileBacking != null)
                                                    {
                                                        while (true)
                                                        {
                                                            fileBacking = fileBacking.parent;
                                                            if (null == fileBacking)
                                                                break;
                                                            fn = fileBacking.fileName;
                                                            System.Threading.Thread.Sleep(1);
                                                        }
                                                    }
                                                    // fn1 is the text after the last '/', for example
                                                    // "vm.vmdk". When fn has no '/' or starts with one,
                                                    // fn1 stays "".
                                                    String fn1 = "";

                                                    int cpos = fn.LastIndexOf('/');
                                                    if (cpos > 0)
                                                        fn1 = fn.Substring(cpos + 1);
                                                    String disksummary = vd[i].deviceInfo.summary;
                                                    writetrace("fn= " + fn + "size" + disksummary);
                                                    writetrace("fn= " + fn1 + "size" + disksummary);
                                                    // Hashtable.Add throws on a duplicate key.
                                                    // htPATH_DSK is filled first, so a second disk with
                                                    // the same file name is dropped from all three
                                                    // tables by the empty catch.
                                                    htPATH_DSK.Add(fn1, disksummary);
                                                    int deviceKey = vd[i].key;
                                                    if (changeId != null)
                                                    {
                                                        htPATH_CID.Add(fn, changeId + "\u0006" + deviceKey.ToString());
                                                        writetrace("change id fn " + fn + "####" + changeId);
                                                        htPATH_DSNAME.Add(fn, dsname);
                                                    }
                                                    else
                                                    {
                                                        htPATH_CID.Add(fn, "");
                                                        htPATH_DSNAME.Add(fn, dsname);
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }

                                        string full_inc = "";
                                        string backupcount_str = "";
                                        string recordedchangeid = "";

                                        // getFull_IncStatus receives the VM name, the backup.ini
                                        // path, the change-record table and the folder, and fills
                                        // full_inc, backupcount_str and recordedchangeid through
                                        // ref. Only full_inc and backupcount_str are used below.
                                        getFull_IncStatus(vmname, thebackupfolder + @"backup.ini", vmname, ref full_inc, ref backupcount_str, htPATH_CID, thebackupfolder, ref recordedchangeid, null);



                                        // The assembly folder. The vmdisk tools, their psd.txt
                                        // files and changefile.txt are all located relative to it.
                                        string bridgeengg = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                                        // Read from the snapshot configuration, so it reflects
                                        // whether change tracking was on when the snapshot was
                                        // taken; the result only selects a trace line here and
                                        // feeds the branch choice below.
                                        bool cbt = vmconfig_.changeTrackingEnabled;
                                        if (cbt == false)
                                        {
                                            writetrace("CBT Technology:: FALSE ");
                                        }
                                        else
                                        {
                                            writetrace("CBT Technology:: TRUE ");
                                        }

                                        // The status file is deleted again right before the
                                        // copies, so the only status file read afterwards is one
                                        // written during this run.
                                        if (File.Exists(incstatfile))
                                        {
                                            try
                                            {
                                                File.Delete(incstatfile);
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }


                                        // A full copy is chosen when getFull_IncStatus returned
                                        // "FULLBACKUP", when changeId is still "" because no disk
                                        // set it, or when change tracking is off. Any other
                                        // full_inc value, with a non-empty changeId and tracking
                                        // on, takes the incremental branch. A null changeId from a
                                        // disk with no flat backing does not force a full copy.
                                        if (full_inc == "FULLBACKUP" || changeId == "" || !cbt)
                                        {
                                            writetrace("FULLBackup operation Selected");
                                            WritePrivateProfileString(vmname, "Backup", "", (thebackupfolder + "backup.ini"));


                                            // The folder is recreated right after
                                            // DeleteBackupsetfolder runs, so the tool targets and
                                            // backup.ini writes below always have a directory to
                                            // go into.
                                            DeleteBackupsetfolder(thebackupfolder);
                                            Directory.CreateDirectory(thebackupfolder);
                                            // count is never incremented, so each disk of a full
                                            // backup records Backupcount as 1, which restarts the
                                            // count that the incremental branch raises.
                                            int count = 1;
                                            IDictionaryEnumerator di1 = htPATH_DSK.GetEnumerator();

                                            // One Size_vmdk key is written per disk file name,
                                            // with the device summary text as its value.
                                            while (di1.MoveNext())
                                            {
                                                WritePrivateProfileString("Size_vmdk", di1.Key.ToString(), di1.Value.ToString(), (thebackupfolder + "backup.ini"));
                                            }

                                            // Each base-disk path gets one tool run. Hashtable
                                            // enumeration does not follow insertion order, so
                                            // disks are not necessarily copied in device order.
                                            IDictionaryEnumerator di = htPATH_CID.GetEnumerator();
                                            while (di.MoveNext())
                                            {
                                                String fn = di.Key.ToString();
                                                string dsname = "";
                                                try
                                                {
                                                    // The Hashtable indexer returns null for a missing
                                                    // key instead of throwing, so a disk without a
                                                    // stored datastore name gets a null dsname.
                                                    dsname = (string)htPATH_DSNAME[fn];
                                                    writetrace("datastore name " + dsname);
                                                }
                                                catch (Exception)
                                                {

                                                }
                                                string changerecord = "";
                                                try
                                                {
                                                    changerecord = di.Value.ToString();
                                                }
                                                catch (Exception)
                                                {
                                                }
                                                // The parameter vmdkpath now holds the disk's
                                                // datastore path, for example "[ds1] vm/vm.vmdk".
                                                // full_backupvmdkpath becomes the local target,
                                                // thebackupfolder followed by "vm.vmdk".
                                                vmdkpath = fn;


                                                String fn1 = fn;
                                                int cpos = fn1.LastIndexOf('/');
                                                fn1 = fn1.Substring(cpos + 1);

                                                full_backupvmdkpath = thebackupfolder + fn1;


                                                string executespecialflags;



                                                string thumbprint;
                                                thumbprint = "";
                                                executespecialflags = "";

                                                // For the 6.5 family, the thumbprint returned by
                                                // getThumbprint for ipaddress and the VM's moref are
                                                // passed through the -thumb and -vm moref= flags.
                                                if (vimversion.Substring(0, 3) == "6.5" || vimversion.Substring(0, 3) == "6.7" || vimversion.Substring(0, 3) == "7.0" || vimversion.Substring(0, 3) == "8.0")
                                                {
                                                    writetrace(thumbprint + ":" + ipaddress);
                                                    thumbprint = getThumbprint(ipaddress);
                                                    writetrace(thumbprint + ":" + ipaddress + thumbprint);
                                                    executespecialflags = " -thumb \"" + thumbprint + "\" -vm moref=" + vmmoref;
                                                }
                                                string cmd_full1 = "";
                                                String tracecmdline = "";

                                                // Older servers get -info -host -user -password
                                                // -backup, followed by the target and the source.
                                                // With a datacenter name they also get -vm
                                                // "vmxpath?dcPath=...&dsname=...", for example
                                                // "[ds1] vm/vm.vmx?dcPath=DC1&dsname=ds1". The 6.5
                                                // family instead gets -initex pointing at bin\config
                                                // plus the thumbprint flags. The password argument
                                                // is always masked text, and tracecmdline is the
                                                // variant written to the trace.
                                                if (vimversion.Substring(0, 3) != "6.5" && vimversion.Substring(0, 3) != "6.7" && vimversion.Substring(0, 3) != "7.0" && vimversion.Substring(0, 3) != "8.0")
                                                {
                                                    if (vmcentername != null)
                                                    {
                                                        string vms = "";

                                                        vms = " -vm \"" + vmxpath + "?dcPath=" + vmcentername + "&dsname=" + dsname + "\"";

                                                        cmd_full1 = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"******\"" + vms + " -backup \"" + full_backupvmdkpath + "\" \"" + vmdkpath + "\"";

                                                        writetrace("command line arguments " + vms);
                                                    }
                                                    else
                                                    {
                                                        cmd_full1 = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"******\" -backup \"" + full_backupvmdkpath + "\" \"" + vmdkpath + "\"";
                                                    }

                                                    tracecmdline = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"*****\" -backup \"" + full_backupvmdkpath + "\" \"" + vmdkpath + "\"";
                                                }
                                                else
                                                {
                                                    string configfolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                                    configfolder += @"\bin\config";


                                                    cmd_full1 = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"******\" -initex \"" + configfolder + "\"" + executespecialflags + " -backup \"" + full_backupvmdkpath + "\" \"" + vmdkpath + "\"";

                                                    tracecmdline = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"*******\" -initex \"" + configfolder + "\"" + executespecialflags + " -backup \"" + full_backupvmdkpath + "\" \"" + vmdkpath + "\"";
                                                }


                                                writetrace("commandline operation for backup:: " + tracecmdline);

                                                // The disk is appended before the copy runs, so a
                                                // disk whose copy fails still appears in the vmdk
                                                // list written to viminfo.ini.
                                                vmdkarray = vmdkarray + "\u0006" + vmdkpath;

                                                ProcessStartInfo startInfo_;

                                                // The real password is written to psd.txt in the
                                                // chosen executable's folder (bin or bin 6.5), while
                                                // the command line carries only masked text. The
                                                // file is deleted once the process has exited.
                                                if (vimversion.Substring(0, 3) != "6.5" && vimversion.Substring(0, 3) != "6.7" && vimversion.Substring(0, 3) != "7.0" && vimversion.Substring(0, 3) != "8.0")
                                                {
                                                    writetrace("Executing version vmdisk.exe");
                                                    StreamWriter passwordfile = new StreamWriter((bridgeengg + @"\bin\psd.txt"), false);
                                                    if (null != passwordfile)
                                                    {
                                                        passwordfile.Write(password);

                                                        passwordfile.Close();
                                                    }
                                                    startInfo_ = new ProcessStartInfo(bridgeengg + @"\bin\vmdisk.exe"
                                                        , cmd_full1);
                                                }
                                                else
                                                {
                                                    writetrace("Executing version 6.5vmdisk6.5.exe");
                                                    StreamWriter passwordfile = new StreamWriter((bridgeengg + @"\bin 6.5\psd.txt"), false);
                                                    if (null != passwordfile)
                                                    {
                                                        passwordfile.Write(password);

                                                        passwordfile.Close();
                                                    }
                                                    startInfo_ = new ProcessStartInfo(bridgeengg + @"\bin 6.5\vmdisk6.5.exe"
                                                                        , cmd_full1);
                                                }


                                                // The tool runs without a shell or window, and its
                                                // output is not captured. The status file is
                                                // therefore the only result this code reads back.
                                                startInfo_.UseShellExecute = false;
                                                startInfo_.ErrorDialog = false;
                                                startInfo_.CreateNoWindow = true;
                                                startInfo_.RedirectStandardOutput = false;
                                                startInfo_.Verb = "runas";
                                                Process proc_ = Process.Start(startInfo_);



                                                // The loop polls every 10 ms and checks for
                                                // cancellation every 1000th pass, so roughly every
                                                // ten seconds plus the time the checks take. On
                                                // cancel, a cancel_bkp<vmname>=true key goes to the
                                                // vmbackup section of backup.ini and the process is
                                                // killed. The loop ends once HasExited becomes true.
                                                bool isCanceledPressed = false;
                                                int fixedinterval = 0;


                                                do
                                                {
                                                    fixedinterval++;
                                                    try
                                                    {
                                                        if (fixedinterval == 1000)
                                                        {
                                                            fixedinterval = 0;
                                                            if (checkforcancel("", false) == true)
                                                            {
                                                                try
                                                                {
                                                                    if (vcenterip != null)
                                                                    {
                                                                        WritePrivateProfileString("vmbackup", "cancel_bkp" + vmname, "true", (thebackupfolder + "backup.ini"));
                                                                    }
                                                                    else
                                                                    {
                                                                        WritePrivateProfileString("vmbackup", "cancel_bkp" + vmname, "true", (thebackupfolder + "backup.ini"));
                                                                    }

                                                                    writetrace("Operation canceled by the user");
                                                                    proc_.Kill();
                                                                    isCanceledPressed = true;
                                                                }
                                                                catch
                                                                {
                                                                }

                                                            }
                                                        }
                                                    }
                                                    catch
                                                    {
                                                    }
                                                    Thread.Sleep(10);
                                                }
                                                while (!proc_.HasExited);
                                                // Close releases only the Process object. The
                                                // cleanup cuts FileName at its last backslash, so
                                                // "...\bin 6.5\vmdisk6.5.exe" becomes "...\bin 6.5",
                                                // and deletes psd.txt there.
                                                proc_.Close();
                                                File.Delete(startInfo_.FileName.Substring(0, startInfo_.FileName.LastIndexOf('\\')) + @"\psd.txt");

                                                // These defaults stand if the config lacks the
                                                // values: memorysize 0 and numcpu 1.
                                                string guestfullname = "";
                                                string guestid = "";
                                                int memorysize = 0;
                                                int numcpu = 1;
                                                try
                                                {
                                                    guestfullname = vmconfig_.guestFullName;
                                                    guestid = vmconfig_.guestId;
                                                    memorysize = vmconfig_.hardware.memoryMB;
                                                    numcpu = vmconfig_.hardware.numCPU;
                                                }
                                                catch (Exception)
                                                {
                                                    writetrace("Error in properties guestfullname");
                                                }

                                                // A cancel ends the disk loop before any status is
                                                // written for this disk. checkforcancel is called
                                                // with true, and operation_cancelled makes the VM
                                                // skip the viminfo.ini update while its snapshot is
                                                // still deleted.
                                                if (isCanceledPressed)
                                                {
                                                    writetrace("operation cancelled ");
                                                    checkforcancel("", true);
                                                    operation_cancelled = true;
                                                    break;
                                                }



                                                // Square brackets are replaced by '#' so that "[ds1]
                                                // vm/vm.vmdk" is stored as "#ds1# vm/vm.vmdk". The
                                                // incremental branch applies the same transform to
                                                // look up this disk's change record.
                                                String diskkey = di.Key.ToString();
                                                diskkey = diskkey.Replace('[', '#');
                                                diskkey = diskkey.Replace(']', '#');
                                                // These VM details come from the snapshot
                                                // configuration, so each disk rewrites the same
                                                // values under the VM's section.
                                                WritePrivateProfileString(vmname, "guestfullname", guestfullname, (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "guestid", guestid, (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "scsicontroller", scsivalue, (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "network_adapter", networkadapter, (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "network_adapter1", networkadapter1, (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "firmware", firmware, (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "VideonumDisplays", numDisplays.ToString(), (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "videoramsize", videoRamSizeInKB.ToString(), (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "videographicsmemory", graphicsMemorySizeInKB.ToString(), (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "videoramsizespecified", videoram.ToString(), (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "graphicsMemorySizeInKBSpecified", graphicsMemorySizeInKBSpecified.ToString(), (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "video3drender", video3drender.ToString(), (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "enable3DSupport", video3d.ToString(), (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "vmxpath", vmxpath, (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "memoryMB", memorysize.ToString(), (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "numcpu", numcpu.ToString(), (thebackupfolder + "backup.ini"));
                                                // This flag is written to viminfo.ini in the backup
                                                // root, not to the per-VM backup.ini.
                                                WritePrivateProfileString("New_power", "Backup", "yes", (backupfolder + @"viminfo.ini"));

                                                if (vcenterip != null)
                                                {
                                                    WritePrivateProfileString(vmname, "ipaddress", vcenterip, (thebackupfolder + "backup.ini"));
                                                }
                                                else
                                                {
                                                    WritePrivateProfileString(vmname, "ipaddress", ipaddress, (thebackupfolder + "backup.ini"));
                                                }

                                                bool success = true;

                                                // The status file decides the result. A first line
                                                // longer than three characters counts as success and
                                                // anything shorter as failure. A missing file also
                                                // counts as failure and puts a connectivity message
                                                // in error. The file is then deleted so the next
                                                // disk starts without it.
                                                if (File.Exists(incstatfile))
                                                {
                                                    StreamReader sr = new StreamReader(incstatfile);
                                                    string statusline = "";
                                                    if (null != sr)
                                                    {
                                                        statusline = sr.ReadLine();


                                                        sr.Close();
                                                    }
                                                    if (statusline.Length > 3)
                                                    {
                                                        WritePrivateProfileString(vmname, "BackupStatus", "success", (thebackupfolder + "backup.ini"));
                                                    }
                                                    else
                                                    {
                                                        success = false;
                                                        WritePrivateProfileString(vmname, "BackupStatus", "failure", (thebackupfolder + "backup.ini"));

                                                    }

                                                    if (File.Exists(incstatfile))
                                                    {
                                                        try
                                                        {
                                                            File.Delete(incstatfile);
                                                        }
                                                        catch (Exception)
                                                        {
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    success = false;

                                                    error = "Unable to perform full Backup for vm , Please check the configuration and network connectivity";
                                                    WritePrivateProfileString(vmname, "BackupStatus", "failure", (thebackupfolder + "backup.ini"));
                                                }
                                                // The change record stored under the disk key is the
                                                // one taken from the snapshot, so the next
                                                // incremental run asks for changes since this
                                                // snapshot.
                                                WritePrivateProfileString(vmname, "Backupcount", count.ToString(), (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, diskkey, changerecord, (thebackupfolder + "backup.ini"));
                                                WritePrivateProfileString(vmname, "Date", DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss"), (thebackupfolder + "backup.ini"));


                                                // The first failed disk ends the loop, and the
                                                // remaining disks are not copied in this run.
                                                if (success == false)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // diskChange is declared outside the disk loop. Each
                                            // base disk goes through its own sequence: read its
                                            // previous record, query changed areas, write the
                                            // change list, run the tool and read the status.
                                            DiskChangeInfo diskChange = null;

                                            IDictionaryEnumerator di2 = htPATH_CID.GetEnumerator();

                                            while (di2.MoveNext())
                                            {
                                                writetrace("Incremental operation operation started ");
                                                String liveVMFilePath = di2.Key.ToString();

                                                string dsname = "";
                                                try
                                                {
                                                    dsname = (string)htPATH_DSNAME[liveVMFilePath];
                                                    writetrace("datastore name for incremental " + dsname);
                                                }
                                                catch (Exception)
                                                {

                                                }

                                                string cid = di2.Value.ToString();
                                                StringBuilder result1 = new StringBuilder(255);


                                                vmdkpath = liveVMFilePath;
                                                string diskkey = liveVMFilePath;
                                                diskkey = diskkey.Replace('[', '#');
                                                diskkey = diskkey.Replace(']', '#');
                                                // Reads the change record saved for this disk by the
                                                // last successful run; a missing key yields "".
                                                GetPrivateProfileString(vmname, diskkey, "", result1, 255, thebackupfolder + "\\backup.ini");
                                                string previouschange = result1.ToString();
                                                writetrace("Incremental operation started before split");

                                                bool splitdone = false;
                                                string[] changeparts = null;
                                                try
                                                {
                                                    // Split on a non-null string does not throw, so
                                                    // splitdone ends up true. A record without a device
                                                    // key, such as "", gives one part, and the else
                                                    // branch then queries with device key 2000 and the
                                                    // whole string as the change ID.
                                                    changeparts = previouschange.Split('\u0006');
                                                    splitdone = true;
                                                }
                                                catch (Exception)
                                                {
                                                    splitdone = false;
                                                }

                                                bool queryerror = false;
                                                if (splitdone)
                                                {
                                                    if (changeparts.Length > 1)
                                                    {
                                                        // Convert.ToInt32 is outside the inner try, so a
                                                        // non-numeric device key throws out of the disk loop
                                                        // and is reported by the per-VM catch.
                                                        int querydevicekey = Convert.ToInt32(changeparts[1]);
                                                        try
                                                        {
                                                            writetrace("Incremental operation started");
                                                            // Asks which areas of this device changed, from
                                                            // offset 0, between the stored change ID and the new
                                                            // snapshot. snapshotVm and snap come from the task
                                                            // info read after the snapshot was created.
                                                            diskChange = _service.QueryChangedDiskAreas(snapshotVm, snap, querydevicekey, 0L, changeparts[0]);
                                                        }
                                                        catch (Exception)
                                                        {
                                                            writetrace("Incremental operation error_query reached");
                                                            queryerror = true;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        writetrace("Incremental operation else");
                                                        try
                                                        {
                                                            diskChange = _service.QueryChangedDiskAreas(snapshotVm, snap, 2000, 0L, previouschange);
                                                        }
                                                        catch (Exception)
                                                        {
                                                            writetrace("Incremental operation else error_query reached");
                                                            queryerror = true;
                                                        }
                                                    }
                                                }

                                                // changefile.txt lives in the assembly folder and is
                                                // deleted first so that ranges written for an
                                                // earlier disk cannot be reused.
                                                string changefile = bridgeengg + "\\changefile.txt";
                                                if (File.Exists(bridgeengg + "\\changefile.txt"))
                                                {
                                                    File.Delete(bridgeengg + "\\changefile.txt");
                                                }

                                                // With no changed areas, the disk is marked success
                                                // without a tool run. Its record is not updated, so
                                                // the next run queries from the same older change
                                                // ID. After a query error, this success is
                                                // overwritten by failure just below.
                                                bool haschanges = (diskChange != null) && (diskChange.changedArea != null);
                                                if (!haschanges)
                                                {
                                                    writetrace("No changes to incremental backup");
                                                    WritePrivateProfileString(vmname, "BackupStatus", "success", (thebackupfolder + "backup.ini"));
                                                }

                                                // A query error sets Querydisk_Error=1 and a failure
                                                // status but does not stop the loop, so the next
                                                // disk is still processed.
                                                if (queryerror)
                                                {
                                                    WritePrivateProfileString(vmname, "Querydisk_Error", "1", (thebackupfolder + "backup.ini"));
                                                    WritePrivateProfileString(vmname, "BackupStatus", "failure", (thebackupfolder + "backup.ini"));
                                                }
                                                else
                                                {
                                                    if (haschanges)
                                                    {
                                                        bool Incremental_success = true;
                                                        try
                                                        {
                                                            // Each changed area becomes one line of the form
                                                            // "\tstart\tlength" in bytes; start 0 with length
                                                            // 65536, for example, gives "\t0\t65536". The tool
                                                            // receives this file through -incremental.
                                                            StreamWriter sw = new StreamWriter(changefile, false);

                                                            writetrace("Incremental operation totallength" + diskChange.changedArea.Length.ToString());
                                                            for (long cavIndex = 0; cavIndex < diskChange.changedArea.Length; cavIndex++)
                                                            {
                                                                long start = diskChange.changedArea[cavIndex].start;
                                                                long length = diskChange.changedArea[cavIndex].length;
                                                                if (null != sw)
                                                                {
                                                                    sw.WriteLine("\t" + start.ToString() + "\t" + length.ToString());
                                                                }
                                                            }
                                                            if (null != sw)
                                                            {
                                                                sw.Close();
                                                            }

                                                            vmdkpath = liveVMFilePath;
                                                            string vmdkfilename = liveVMFilePath;
                                                            int cpos = vmdkfilename.LastIndexOf('/');
                                                            vmdkfilename = vmdkfilename.Substring(cpos + 1);
                                                            full_backupvmdkpath = thebackupfolder + vmdkfilename;

                                                            // cmd_full and cmd_full1 are built from the same
                                                            // pieces. cmd_full goes to the trace and cmd_full1
                                                            // to the tool.
                                                            string cmd_full1 = "";
                                                            string cmd_full = "";

                                                            if (vimversion.Substring(0, 3) != "6.5" && vimversion.Substring(0, 3) != "6.7" && vimversion.Substring(0, 3) != "7.0" && vimversion.Substring(0, 3) != "8.0")
                                                            {
                                                                writetrace("Incremental changes for VMware 5.5/6.0");
                                                                if (vmcentername != null)
                                                                {
                                                                    string vms = "";
                                                                    vms = " -vm \"" + vmxpath + "?dcPath=" + vmcentername + "&dsname=" + dsname + "\"";
                                                                    cmd_full1 = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"******\"" + vms + " -backup \"" + full_backupvmdkpath + "\" -incremental \"" + changefile + "\" \"" + vmdkpath + "\"";

                                                                    writetrace("command line arguments " + vms);

                                                                    cmd_full = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"******\"" + vms + " -backup \"" + full_backupvmdkpath + "\" -incremental \"" + changefile + "\" \"" + vmdkpath + "\"";
                                                                }
                                                                else
                                                                {
                                                                    cmd_full1 = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"******\" -backup \"" + full_backupvmdkpath + "\" -incremental \"" + changefile + "\" \"" + vmdkpath + "\"";
                                                                    cmd_full = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"******\" -backup \"" + full_backupvmdkpath + "\" -incremental \"" + changefile + "\" \"" + vmdkpath + "\"";
                                                                }
                                                            }
                                                            else
                                                            {
                                                                writetrace("Incremental changes for VMware 6.5/6.7/7.0/8.0");
                                                                string executespecialflags = "";
                                                                string thumbprint = "";
                                                                writetrace(thumbprint + ":" + ipaddress);
                                                                thumbprint = getThumbprint(ipaddress);
                                                                writetrace(thumbprint + ":" + ipaddress + thumbprint);
                                                                executespecialflags = " -thumb \"" + thumbprint + "\" -vm moref=" + vmmoref;
                                                                cmd_full1 = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"******\"" + executespecialflags + " -backup \"" + full_backupvmdkpath + "\" -incremental \"" + changefile + "\" \"" + vmdkpath + "\"";
                                                                cmd_full = "-info -host \"" + ipaddress + "\" -user \"" + username + "\" -password \"******\"" + executespecialflags + " -backup \"" + full_backupvmdkpath + "\" -incremental \"" + changefile + "\" \"" + vmdkpath + "\"";
                                                            }

                                                            writetrace("Incremental changes cmdline::" + cmd_full);
                                                            writetrace("Incremental changes cmdline length::" + cmd_full1.Length.ToString());

                                                            // As in the full branch, the disk is listed before
                                                            // its copy runs.
                                                            vmdkarray = vmdkarray + "\u0006" + vmdkpath;

                                                            ProcessStartInfo startInfo = null;

                                                            if (vimversion.Substring(0, 3) != "6.5" && vimversion.Substring(0, 3) != "6.7" && vimversion.Substring(0, 3) != "7.0" && vimversion.Substring(0, 3) != "8.0")
                                                            {
                                                                writetrace("Executing vmdisk.exe");
                                                                StreamWriter passwordfile = new StreamWriter((bridgeengg + @"\bin\psd.txt"), false);
                                                                if (null != passwordfile)
                                                                {
                                                                    passwordfile.Write(password);
                                                                    passwordfile.Close();
                                                                }
                                                                startInfo = new ProcessStartInfo(bridgeengg + @"\bin\vmdisk.exe"
                                                                                                                   , cmd_full1);
                                                            }
                                                            else
                                                            {
                                                                writetrace("Executing vmdisk6.5.exe cmdline:: " + cmd_full1);
                                                                StreamWriter passwordfile = new StreamWriter((bridgeengg + @"\bin 6.5\psd.txt"), false);
                                                                if (null != passwordfile)
                                                                {
                                                                    passwordfile.Write(password);
                                                                    passwordfile.Close();
                                                                }
                                                                startInfo = new ProcessStartInfo(bridgeengg + @"\bin 6.5\vmdisk6.5.exe"
                                                                                                                   , cmd_full1);
                                                            }

                                                            startInfo.UseShellExecute = false;
                                                            startInfo.ErrorDialog = false;
                                                            startInfo.CreateNoWindow = true;
                                                            startInfo.RedirectStandardOutput = false;
                                                            startInfo.Verb = "runas";
                                                            // The tool is started and its password file handled
                                                            // the same way as in the full branch.
                                                            Process inc_proc = Process.Start(startInfo);



                                                            // Here each pass sleeps 1 ms, so the cancel check
                                                            // every 1000 passes comes about once a second or
                                                            // later, depending on how long each sleep actually
                                                            // lasts.
                                                            int fixedinterval1 = 0;

                                                            bool operationstop = false;
                                                            do
                                                            {
                                                                fixedinterval1++;
                                                                try
                                                                {

                                                                    if (fixedinterval1 == 1000)
                                                                    {
                                                                        fixedinterval1 = 0;
                                                                        if (checkforcancel("", false) == true)
                                                                        {
                                                                            try
                                                                            {
                                                                                if (vcenterip != null)
                                                                                {
                                                                                    WritePrivateProfileString("vmbackup", "cancel_bkp" + vmname, "true", (thebackupfolder + "backup.ini"));
                                                                                }
                                                                                else
                                                                                {
                                                                                    WritePrivateProfileString("vmbackup", "cancel_bkp" + vmname, "true", (thebackupfolder + "backup.ini"));
                                                                                }
                                                                                operationstop = true;
                                                                                writetrace("vimdisk output in incremental:: operation canceled");
                                                                                inc_proc.Kill();
                                                                            }
                                                                            catch
                                                                            {
                                                                            }
                                                                        }
                                                                    }
                                                                    Thread.Sleep(1);
                                                                }
                                                                catch
                                                                {
                                                                }
                                                            }
                                                            while (!inc_proc.HasExited);
                                                            inc_proc.Close();
                                                            File.Delete(startInfo.FileName.Substring(0, startInfo.FileName.LastIndexOf('\\')) + @"\psd.txt");

                                                            // A cancel ends the disk loop. Backupcount is still
                                                            // incremented below, but the viminfo.ini update is
                                                            // skipped.
                                                            if (operationstop == true)
                                                            {
                                                                checkforcancel("", true);
                                                                operation_cancelled = true;
                                                                break;
                                                            }
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            // An exception while writing the change file or
                                                            // running the tool is only traced. The status file
                                                            // check below still runs and decides the disk's
                                                            // result.
                                                            writetrace("Incremental changes error" + e.ToString());
                                                        }

                                                        if (vcenterip != null)
                                                        {
                                                            WritePrivateProfileString(vmname, "ipaddress", vcenterip, (thebackupfolder + "backup.ini"));
                                                        }
                                                        else
                                                        {
                                                            WritePrivateProfileString(vmname, "ipaddress", ipaddress, (thebackupfolder + "backup.ini"));
                                                        }
                                                        WritePrivateProfileString(vmname, "vmxpath", vmxpath, (thebackupfolder + "backup.ini"));

                                                        // For the 6.5 family, the status path is rebuilt and
                                                        // matches incstatfile. On success, the new record
                                                        // cid replaces the old one under diskkey, so the
                                                        // next run queries changes since this snapshot.
                                                        if (vimversion.Substring(0, 3) == "6.5" || vimversion.Substring(0, 3) == "6.7" || vimversion.Substring(0, 3) == "7.0" || vimversion.Substring(0, 3) == "8.0")
                                                        {
                                                            string incstatpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                                            incstatpath += @"\bin 6.5\Inc_stat.txt";
                                                            writetrace("Incremental changes path " + incstatpath);
                                                            if (File.Exists(incstatpath))
                                                            {
                                                                StreamReader sr = new StreamReader(incstatpath);
                                                                string statusline = "";
                                                                if (null != sr)
                                                                {
                                                                    statusline = sr.ReadLine();
                                                                    sr.Close();
                                                                }
                                                                if (statusline.Length > 3)
                                                                {
                                                                    writetrace("Incremental changes for 6.5/6.7/7.0/8.0 succeed");
                                                                    WritePrivateProfileString(vmname, diskkey, cid, (thebackupfolder + "backup.ini"));
                                                                    WritePrivateProfileString(vmname, "BackupStatus", "success", (thebackupfolder + "backup.ini"));
                                                                }
                                                                else
                                                                {
                                                                    // In this branch, a failed copy also sets
                                                                    // Querydisk_Error=1, which the older-version branch
                                                                    // does not do.
                                                                    Incremental_success = false;
                                                                    writetrace("Incremental changes for 6.5 failed setting Querydisk_Error");
                                                                    WritePrivateProfileString(vmname, "BackupStatus", "failure", (thebackupfolder + "backup.ini"));
                                                                    WritePrivateProfileString(vmname, "Querydisk_Error", "1", (thebackupfolder + "backup.ini"));
                                                                }

                                                                if (File.Exists(incstatpath))
                                                                {
                                                                    try
                                                                    {
                                                                        writetrace("Incremental changes path delete " + incstatpath);
                                                                        File.Delete(incstatpath);
                                                                    }
                                                                    catch (Exception)
                                                                    {
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                error = "Incremental changes for 6.5/6.7/7.0/8.0 failure";
                                                                error = "Unable to perform Incremental Backup for vm , Please check the configuration and network connectivity";
                                                                Incremental_success = false;
                                                                writetrace("Incremental changes for 6.5 failure");
                                                                WritePrivateProfileString(vmname, "BackupStatus", "failure", (thebackupfolder + "backup.ini"));
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // For other versions, the status file is the
                                                            // bin\Inc_stat.txt path chosen at the start. A short
                                                            // first line or a missing file marks failure without
                                                            // setting Querydisk_Error.
                                                            writetrace("Incremental changes path " + incstatfile);
                                                            if (File.Exists(incstatfile))
                                                            {
                                                                StreamReader sr = new StreamReader(incstatfile);
                                                                string statusline = "";
                                                                if (null != sr)
                                                                {
                                                                    statusline = sr.ReadLine();
                                                                    sr.Close();
                                                                }
                                                                if (statusline.Length > 3)
                                                                {
                                                                    writetrace("Incremental changes for 6.0,5.5 succeed");
                                                                    WritePrivateProfileString(vmname, diskkey, cid, (thebackupfolder + "backup.ini"));
                                                                    WritePrivateProfileString(vmname, "BackupStatus", "success", (thebackupfolder + "backup.ini"));
                                                                }
                                                                else
                                                                {
                                                                    Incremental_success = false;
                                                                    writetrace("Incremental changes for 6.0,5.5 failed setting Querydisk_Error");
                                                                    WritePrivateProfileString(vmname, "BackupStatus", "failure", (thebackupfolder + "backup.ini"));
                                                                }

                                                                if (File.Exists(incstatfile))
                                                                {
                                                                    try
                                                                    {
                                                                        writetrace("Incremental changes path deleting " + incstatfile);
                                                                        File.Delete(incstatfile);
                                                                    }
                                                                    catch (Exception)
                                                                    {
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                Incremental_success = false;
                                                                error = "Incremental changes for 6.0,5.5  failure";
                                                                error = "Unable to perform Incremental Backup for vmware:: " + vmname + ", Please check the configuration and network connectivity";
                                                                writetrace("Incremental changes for 6.0,5.5  failure");
                                                                WritePrivateProfileString(vmname, "BackupStatus", "failure", (thebackupfolder + "backup.ini"));
                                                            }
                                                        }
                                                        // Date is written for each disk that ran the tool,
                                                        // so it ends up holding the time of the last copy.
                                                        WritePrivateProfileString(vmname, "Date", DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss"), (thebackupfolder + "backup.ini"));

                                                        // A successful copy moves on to the next disk and
                                                        // skips the no-change bookkeeping below; a failed
                                                        // one ends the disk loop.
                                                        if (Incremental_success)
                                                        {
                                                            continue;
                                                        }
                                                        writetrace("Incremental changes failure in disk breaking disk collection");
                                                        break;
                                                    }

                                                    // Reached only when a disk had no changes. It is
                                                    // still added to vmdkarray, so the viminfo.ini list
                                                    // names that disk too.
                                                    vmdkpath = liveVMFilePath;
                                                    string nochangefile = liveVMFilePath;
                                                    int nochangepos = nochangefile.LastIndexOf('/');
                                                    nochangefile = nochangefile.Substring(nochangepos + 1);
                                                    full_backupvmdkpath = thebackupfolder + nochangefile;
                                                    vmdkarray = vmdkarray + "\u0006" + vmdkpath;
                                                }
                                            }

                                            // Example: a backupcount_str of "3" is stored as 4. An
                                            // empty or non-numeric value makes Convert.ToInt32
                                            // throw, and the per-VM catch handles it. This step
                                            // also runs after a cancel or a failed disk.
                                            int backupcount = Convert.ToInt32(backupcount_str);
                                            backupcount++;
                                            WritePrivateProfileString(vmname, "Backupcount", backupcount.ToString(), (thebackupfolder + "backup.ini"));
                                        }

                                        if (!operation_cancelled)
                                        {
                                            StringBuilder inivalue = new StringBuilder(255);
                                            // GetPrivateProfileString with a 255-character buffer
                                            // returns at most 254 characters, so longer lists come
                                            // back cut short.
                                            GetPrivateProfileString("vmbackup", "ipaddr", "", inivalue, 255, backupfolder + "viminfo.ini");
                                            string ipaddrlist = inivalue.ToString();
                                            string backupvmlist;
                                            if (vcenterip != null)
                                            {
                                                bool hostfound = false;
                                                if (ipaddrlist.Length > 1)
                                                {
                                                    try
                                                    {
                                                        // The pattern is one literal character with no regex
                                                        // meaning. The empty first entry produced by the
                                                        // leading separator is skipped by the Length test.
                                                        foreach (string entry in Regex.Split(ipaddrlist, "\u0006"))
                                                        {
                                                            if (entry.Length > 0 && entry.ToLower() == vmcentername.ToLower() + "\t" + vcenterip.ToLower())
                                                            {
                                                                hostfound = true;
                                                            }
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                    }
                                                }
                                                if (!hostfound)
                                                {
                                                    ipaddrlist = ipaddrlist + "\u0006" + vmcentername + "\t" + vcenterip;
                                                }
                                            }
                                            else
                                            {
                                                bool hostfound = false;
                                                if (ipaddrlist.Length > 1)
                                                {
                                                    try
                                                    {
                                                        foreach (string entry in Regex.Split(ipaddrlist, "\u0006"))
                                                        {
                                                            if (entry.Length > 0 && entry.ToLower() == ipaddress.ToLower())
                                                            {
                                                                hostfound = true;
                                                            }
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                    }
                                                }
                                                if (!hostfound)
                                                {
                                                    ipaddrlist = ipaddrlist + "\u0006" + ipaddress;
                                                }
                                            }
                                            if (ipaddrlist.Length > 1)
                                            {
                                                WritePrivateProfileString("vmbackup", "ipaddr", ipaddrlist, backupfolder + "viminfo.ini");
                                            }

                                            backupvmlist = "";
                                            if (vcenterip != null)
                                            {
                                                inivalue = new StringBuilder(255);
                                                GetPrivateProfileString(vmcentername + "\t" + vcenterip, "backupvm", "", inivalue, 255, backupfolder + "viminfo.ini");
                                                backupvmlist = inivalue.ToString();
                                            }
                                            else
                                            {
                                                inivalue = new StringBuilder(255);
                                                GetPrivateProfileString(ipaddress, "backupvm", "", inivalue, 255, backupfolder + "viminfo.ini");
                                                backupvmlist = inivalue.ToString();
                                            }

                                            if (ipaddrlist.Length > 1)
                                            {
                                                bool vmfound = false;
                                                if (backupvmlist.Length > 0)
                                                {
                                                    try
                                                    {
                                                        foreach (string entry in Regex.Split(backupvmlist, "\u0006"))
                                                        {
                                                            if (entry.Length > 0 && entry.ToLower() == vmname.ToLower())
                                                            {
                                                                vmfound = true;
                                                            }
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                    }
                                                    if (!vmfound)
                                                    {
                                                        backupvmlist = backupvmlist + "\u0006" + vmname;
                                                    }
                                                }
                                                else
                                                {
                                                    backupvmlist = vmname;
                                                }
                                            }
                                            else
                                            {
                                                backupvmlist = vmname;
                                            }

                                            if (vcenterip != null)
                                            {
                                                WritePrivateProfileString(vmcentername + "\t" + vcenterip, "backupvm", backupvmlist, backupfolder + "viminfo.ini");
                                                WritePrivateProfileString(vmcentername + "\t" + vcenterip + "\u0006" + vmname, "vmdk", vmdkarray, backupfolder + "viminfo.ini");
                                            }
                                            else
                                            {
                                                WritePrivateProfileString(ipaddress, "backupvm", backupvmlist, backupfolder + "viminfo.ini");
                                                WritePrivateProfileString(ipaddress + "\u0006" + vmname, "vmdk", vmdkarray, backupfolder + "viminfo.ini");
                                            }
                                        }

                                        // Runs after full and incremental runs alike, whether they
                                        // succeeded, failed or were cancelled. The continue
                                        // statements earlier in the VM skip it. A failure here is
                                        // only traced.
                                        try
                                        {
                                            writetrace("Snapshot deletion started ");
                                            delete_snapshot(ipaddress, username, password, port, vmname, vmxpath, snapshotname, ref error, vmcentername);
                                            writetrace("Completion of snapshot");
                                        }
                                        catch (Exception snapdelete)
                                        {
                                            writetrace("Error in snapshot " + snapdelete.ToString());
                                        }
                                    }
                                }
                                catch (Exception vmerror)
                                {
                                    // An exception anywhere in this VM's processing replaces error
                                    // with the full exception text, and the loop goes on to the
                                    // next VM in the array.
                                    error = vmerror.ToString();
                                    writetrace("Error in inside virtaul machine:: " + vmerror.ToString());
                                }
                            }
                        }
                        catch (Exception listerror)
                        {
                            writetrace("Error in VM_backup vmproperties_list: " + listerror.ToString());
                        }
                    }
                }
                catch (Exception backuperror)
                {
                    error = backuperror.ToString();
                    writetrace("Error in backup:: " + backuperror.ToString());
                }
                // Logout runs whether or not the VM was found or processed; a failure is only
                // traced.
                try
                {
                    _service.Logout(_sic.sessionManager);
                }
                catch (Exception logouterror)
                {
                    writetrace("Error in Logout" + logouterror.ToString());
                }
            }
            catch (Exception e)
            {
                error = e.ToString();
                writetrace("Error in backup:: " + e.ToString());
            }
            // Also reached when connecting, listing or processing threw before any VM matched. The
            // folder is created so the failure status can be recorded. error becomes a
            // connectivity message when it already contains "unable to connect to the remote
            // server", and "vmware machine not found" in every other case, including text shorter
            // than four characters.
            if (found_vm == false)
            {
                try
                {
                    string thebackupfolder = "";

                    if (vcenterip != null)
                    {
                        thebackupfolder = backupfolder + @"\" + vmcentername + @"\" + vcenterip + " " + vmname + @"\";
                    }
                    else
                    {
                        thebackupfolder = backupfolder + @"\" + ipaddress + " " + vmname + @"\";
                    }
                    System.IO.Directory.CreateDirectory(thebackupfolder);

                    writetrace("Vm not found in the list" + vmname);
                    WritePrivateProfileString(vmname, "BackupStatus", "failure", (thebackupfolder + "backup.ini"));
                    try
                    {
                        if (error.Length > 3)
                        {
                            if (error.ToLower().Contains("unable to connect to the remote server") == false)
                            {
                                error = "vmware machine not found";
                            }
                            else
                            {
                                error = "Unable to connect to the remote server, Please check network connectivity";
                            }
                        }
                        else
                        {
                            error = "vmware machine not found";
                        }
                    }
                    catch(Exception ex)
                    {
                        writetrace("Error in assigning error variable" + ex.ToString());
                    }
                }
                catch { }
            }
            // Traced on every path except the early returns after a failed login or a library
            // version mismatch.
            writetrace("Completed vmware Backup operation");
        }
    }
}
