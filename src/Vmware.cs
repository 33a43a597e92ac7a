/*
 * Chooses between full and incremental VMware backups from INI state and per-disk change IDs. It
 * also restores a disk through an external tool, deletes backup folders with retries, and removes
 * VM snapshots through the vSphere Web Services API. The vSphere methods share a VimService and
 * ServiceContent passed by ref, so RetrieveServiceContent and Login must run before any
 * property-collector call. WaitForValues watches property changes; WaitForTask builds on it, and
 * snapshot removal uses WaitForTask to confirm each RemoveSnapshot_Task. Many methods catch
 * exceptions, log them through writetrace and return a default value.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Services;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using Vim25Api;

namespace VmwareBackup
{
    public partial class Vmware
    {
        /// <summary>
        /// Sets full_inc to "FULLBACKUP" or "INCBACKUP" and m_inc to the backup count string, using
        /// section key of the INI at inipath. A Backupcount of 1 to 14 starts as incremental, and
        /// the checks that follow can only switch the result to full, so their order does not
        /// matter. For example, Backupcount "7" stays INCBACKUP with m_inc "7" only if every disk
        /// passes. Every forced full backup resets m_inc to "1"; the count itself is not
        /// incremented here. diskcollection maps disk path to change ID, and changeid receives the
        /// stored "changeid" value.
        /// </summary>
        public static void getFull_IncStatus(string vmname, string inipath, string key, ref string full_inc, ref string m_inc, Hashtable diskcollection, string backuppath, ref string changeid,string vcenterip=null)
        {
            // Cleared so a stale caller value never survives; every branch and the catch assign it
            // again.
            m_inc = "";
            try
            {
                if (System.IO.File.Exists(inipath))
                {
                    StringBuilder dateStatus = new StringBuilder(255);
                    // The value read here is not tested; the same buffer is refilled by the
                    // per-disk backup.ini lookups in the loop.
                    GetPrivateProfileString(key, "Date", "", dateStatus, 255, inipath);

                    StringBuilder backupcount = new StringBuilder(255);
                    GetPrivateProfileString(key, "Backupcount", "", backupcount, 255, inipath);
                    m_inc = backupcount.ToString();
                    int backupnumber = 0;
                    if (!String.IsNullOrEmpty(m_inc))
                    {
                        // Non-numeric text makes Convert.ToInt32 throw, which reaches the outer
                        // catch and yields a full backup.
                        backupnumber = Convert.ToInt32(m_inc);
                    }
                    backupcount = new StringBuilder(255);
                    GetPrivateProfileString(key, "changeid", "", backupcount, 255, inipath);
                    changeid = backupcount.ToString();

                    // Zero covers both a missing entry and an explicit "0". For example, a count
                    // of 15 forces FULLBACKUP and resets m_inc to "1".
                    if (backupnumber >= 15 || backupnumber == 0)
                    {
                        writetrace("Full Backup option selected");
                        full_inc = "FULLBACKUP";
                        m_inc = "1";
                    }
                    else
                    {
                        writetrace("Incremental Backup option selected");
                        full_inc = "INCBACKUP";
                    }

                    StringBuilder querydiskerror ;
                    StringBuilder enablefullbkp;
                    bool cancelled;
                    StringBuilder backupstatus;
                    foreach (DictionaryEntry de in diskcollection)
                    {
                        // Only the part after the last '/' names the local copy, so "[ds1]
                        // vm/disk.vmdk" is looked for as backuppath + "disk.vmdk".
                        string diskpath = de.Key.ToString();
                        string diskchangeid = "";
                        try
                        {
                            // A null value throws here and is swallowed, which leaves the change
                            // ID empty; the length check below then forces a full backup.
                            diskchangeid = de.Value.ToString();
                        }
                        catch (Exception)
                        {
                        }
                        string filename = diskpath;
                        int i = filename.LastIndexOf('/');
                        filename = filename.Substring(i + 1);
                        // backuppath is concatenated without adding a separator, so it must
                        // already end with one for this existence test to find the file.
                        string full_file_path = backuppath + filename;
                        if (!System.IO.File.Exists(full_file_path))
                        {
                            writetrace("Full Backup option selected File doestnot exists" + full_file_path);
                            full_inc = "FULLBACKUP";
                            m_inc = "1";
                        }
                        // Change IDs shorter than three characters, including the empty string,
                        // are treated as absent.
                        if (diskchangeid.Length < 3)
                        {
                            writetrace("Full Backup option selected changedid doestnot exists");
                            full_inc = "FULLBACKUP";
                            m_inc = "1";
                        }
                        // Brackets delimit section names in INI files, so they become '#' in the
                        // key name; for example "[ds1] a.vmdk" becomes "#ds1# a.vmdk".
                        string diskkey = diskpath;
                        diskkey = diskkey.Replace('[', '#');
                        diskkey = diskkey.Replace(']', '#');
                        if (System.IO.File.Exists(backuppath + "\\backup.ini"))
                        {
                            // This lookup uses section vmname, not key, in backup.ini inside
                            // backuppath. A missing entry returns the "" default, whose length
                            // under 3 forces a full backup.
                            GetPrivateProfileString(vmname, diskkey, "", dateStatus, 255, backuppath + "\\backup.ini");

                            if (dateStatus.ToString().Length < 3)
                            {
                                writetrace("Full Backup option selected changestatus lessthan 3");
                                full_inc = "FULLBACKUP";
                                m_inc = "1";
                            }
                        }
                    }
                    querydiskerror = new StringBuilder(255);
                    GetPrivateProfileString(key, "Querydisk_Error", "", querydiskerror, 255, inipath);
                    string query = querydiskerror.ToString();
                    // Only the exact string "1" counts as a stored disk-query error.
                    if (query == "1")
                    {
                        full_inc = "FULLBACKUP";
                        m_inc = "1";
                        writetrace("Full Backup option selected Querydisk_Error");

                    }
                    enablefullbkp = new StringBuilder(255);
                    GetPrivateProfileString(key, "EnableFullbkp", "", enablefullbkp, 255, inipath);
                    string  enable_fullbackup = enablefullbkp.ToString();
                    // The comparison ignores case, so "True" and "TRUE" also force a full backup.
                    if (enable_fullbackup.ToLower() == "true")
                    {
                        full_inc = "FULLBACKUP";
                        m_inc = "1";
                        writetrace("Full Backup option selected due to CBT toggling");

                    }
                    cancelled = false;
                    // get_cancelstatus reports through the ref flag whether the previous run for
                    // this VM was cancelled.
                    get_cancelstatus(vmname, inipath, ref cancelled);
                    if (cancelled)
                    {
                        full_inc = "FULLBACKUP";
                        m_inc = "1";
                        writetrace("Full Backup option selected due check for cancel");

                    }
                    
                    backupstatus = new StringBuilder(255);
                    GetPrivateProfileString(key, "BackupStatus", "", backupstatus, 255, inipath);
                    string status = backupstatus.ToString();
                    
                    // A recorded failure of the last run forces a full backup, whatever the count
                    // and change IDs say.
                    if (status.ToLower() == "failure")
                    {
                        full_inc = "FULLBACKUP";
                        m_inc = "1";
                        writetrace("Full Backup option selected due to BackupStatus failure");
                    }
                }
                else
                {
                    
                    // Without an INI file there is no prior state, so the first run is always
                    // full.
                    full_inc = "FULLBACKUP";
                    m_inc = "1";
                    writetrace("Full Backup option selected");
                    
                }

            }
            catch (Exception ex)
            {
                // Any exception, including a bad Backupcount or a missing disk key, falls back to
                // a full backup.
                writetrace("error in getFull_IncStatus +::" + ex.ToString());
                full_inc = "FULLBACKUP";
                m_inc = "1";
               
            }
        }

        /// <summary>
        /// Runs vmdisk.exe from this assembly's folder as "-clone &lt;Backuppath&gt; -host
        /// &lt;ip&gt; -user &lt;user&gt; -password &lt;password&gt; &lt;vmdkpath&gt;", with each
        /// value passed through QuoteArgument, and waits for it to exit. Nothing is returned;
        /// errors, including the tool's own output, are never reported back to the caller.
        /// </summary>
        public void Restorevm(string ipaddress,string username,string password,string port,string vmdkpath,string Backuppath,string vmxpath)
        {
            
            try
            {
                Microsoft.Win32.RegistryKey key;
                // Writes to HKLM under Wow6432Node, which needs write access; without it
                // CreateSubKey throws, the outer catch logs the error, and the tool is never
                // started.
                key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Wow6432Node\\VMware, Inc.\\VMware Virtual Disk Development Kit");
                key.SetValue("VerifySSLCertificates", 0);
                key.Close();
                string thisassemblyfolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string pro_exe = "vmdisk.exe";
                string arguments = "-clone " + QuoteArgument(Backuppath) + " -host " + QuoteArgument(ipaddress) +" -user "+QuoteArgument(username)+" -password "+QuoteArgument(password) +" "+QuoteArgument(vmdkpath) ;
                ProcessStartInfo startInfo = new ProcessStartInfo(thisassemblyfolder + "\\" + pro_exe, arguments);
                startInfo.UseShellExecute = false;
                startInfo.ErrorDialog = false;
                startInfo.CreateNoWindow = true;
                startInfo.Verb = "runas";
                startInfo.RedirectStandardOutput = true;
                Process process = Process.Start(startInfo);
                // Reading standard output to the end drains the redirected pipe, so the child
                // cannot block on a full buffer. The text is discarded.
                process.StandardOutput.ReadToEnd();
                // Polls every 100 ms until the process exits.
                do
                {
                    Thread.Sleep(100);     
                } while (!process.HasExited);
                process.Close();
            }
            catch (Exception ex)
            {
                writetrace("Error in Restorevm" + ex.ToString());
            }
        }
        /// <summary>
        /// Quotes a value for the usual Windows argument parsing. Backslashes are doubled only when
        /// they precede a quote or the closing quote, and each embedded quote is escaped. Tracing
        /// a\b"c\ gives "a\b\"c\\": 'b' follows one plain backslash, the quote gets 0*2+1
        /// backslashes, and the trailing backslash is doubled before the closing quote.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Null or empty input returns an unquoted empty string, so that argument adds nothing
            // to the command line.
            if (string.IsNullOrEmpty(value))
                return value ?? "";
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    // Backslashes are only counted here; how many get written depends on the next
                    // character.
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the last one cannot escape the closing quote.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        /// <summary>
        /// Makes up to seven attempts to remove Folderpath, sleeping 1 s before each
        /// ForceDeleteDirectory call and stopping as soon as the folder is gone. An exception
        /// counts as a failed attempt, so the loop always ends, after at most about 7 s of
        /// sleeping. Failure is silent; callers must check whether the folder still exists.
        /// </summary>
        public static void DeleteBackupsetfolder(string Folderpath)
        {
            try
            {
                int count = 0;
                while(true)
                {
                    try
                    {
                        if(count>=7)
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                        ForceDeleteDirectory(Folderpath);
                        if (System.IO.Directory.Exists(Folderpath))
                        {
                            count++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch(Exception ex)
                    {
                        count++;
                    }
                }
            }
            catch(Exception ex)
            {
                ;
            }
        }
        /// <summary>
        /// Walks the tree depth-first with an explicit stack, clearing ReadOnly, Hidden and Archive
        /// on every directory and file so deletion is not refused. Files are deleted one by one,
        /// then Delete(true) removes the emptied directories. Every error is swallowed, so a
        /// missing path or a locked file simply leaves things in place.
        /// </summary>
        public static void ForceDeleteDirectory(string path)
        {
            try
            {
                var directory = new DirectoryInfo(path);

                var stack = new Stack<DirectoryInfo>();
                stack.Push(directory);

                while (stack.Count > 0)
                {
                    var dir = stack.Pop();
                    // Setting Attributes on a path that does not exist throws, which ends the
                    // whole walk through the outer catch.
                    dir.Attributes = dir.Attributes & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);

                    foreach (var subDir in dir.GetDirectories())
                        stack.Push(subDir);

                    foreach (var file in dir.GetFiles())
                    {
                        file.Attributes = file.Attributes & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);
                        try
                        {
                            file.Delete();
                        }
                        catch
                        {
                            ;
                        }
                    }
                }
                try
                {
                    // Recursive delete removes the subdirectories the loop only emptied, as well
                    // as any files whose individual delete failed but that can now be removed.
                    directory.Delete(true);
                }
                catch
                {
                    ;
                }
            }
            catch
            {
                ;
            }
        }
        /// <summary>
        /// When the SOAP deserializer cannot map a value to a known enum member, the property value
        /// arrives as XmlNode[]. This returns the text of the first XmlText node. First() throws if
        /// there is none; UpdateValues catches that.
        /// </summary>
        private string getValueOfUnrecognizedEnumInstance(XmlNode[] rawXMLNode)
        {
            return rawXMLNode.Where(p => p is XmlText).Select(p => p.Value).First();
        }

        /// <summary>
        /// Copies propchg into vals at the index of every name in props that occurs anywhere in
        /// propchg.name, since LastIndexOf &gt;= 0 is a substring test. That is how endWaitProps
        /// {"state"} is filled from a change named "info.state". A remove operation stores ""
        /// instead of a value.
        /// </summary>
        protected void UpdateValues(string[] props, object[] vals, PropertyChange propchg)
        {
            try
            {
                writetrace("Entered UpdateValues");
                for (int findx = 0; findx < props.Length; ++findx)
                {
                    if (propchg.name.LastIndexOf(props[findx]) >= 0)
                    {
                        if (propchg.op == PropertyChangeOp.remove)
                        {
                            vals[findx] = "";
                        }
                        else
                        {
                            object val = propchg.val;
                            if (propchg.val is XmlNode[])
                            {
                                val = getValueOfUnrecognizedEnumInstance(propchg.val as XmlNode[]);
                            }
                            vals[findx] = val;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                writetrace("Error in UpdateValues" + ex.ToString());
            }
        }

        /// <summary>
        /// Creates a property filter on objmor for filterProps and loops on WaitForUpdates until
        /// any endWaitProps entry equals one of its expectedVals. It then destroys the filter and
        /// returns the latest values in filterProps order. On an exception it returns a one-element
        /// array holding null, which callers see as an unreached state.
        /// </summary>
        public object[] WaitForValues(ref VimService service,ref  ServiceContent _sic, ManagedObjectReference objmor, String[] filterProps, String[] endWaitProps, Object[][] expectedVals)
        {
            object[] retVal = new object[1];
            try
            {
                writetrace("Entered WaitForValues");
                string version = "";
                // Holds the current value of each end-wait property, at the same index as
                // endWaitProps and expectedVals.
                Object[] endVals = new Object[endWaitProps.Length];
                Object[] filterVals = new Object[filterProps.Length];

                PropertyFilterSpec spec = new PropertyFilterSpec();

                spec.objectSet = new ObjectSpec[] { new ObjectSpec() };
                spec.objectSet[0].obj = objmor;
                spec.propSet = new PropertySpec[] { new PropertySpec() };
                spec.propSet[0].pathSet = filterProps;
                spec.propSet[0].type = objmor.type;
                spec.objectSet[0].selectSet = null;
                spec.objectSet[0].skip = false;
                spec.objectSet[0].skipSpecified = true;
                // The last argument requests partial updates, so changes arrive as individual
                // PropertyChange entries that UpdateValues can match by name.
                ManagedObjectReference filterSpecRef = service.CreateFilter(_sic.propertyCollector, spec, true);
                bool reached = false;
                UpdateSet updates = null;
                ObjectUpdate[] objupary = null;
                ObjectUpdate objup = null;

                while (!reached)
                {
                    // An empty version returns the current state first; later calls pass the
                    // returned version and block until something changes after it.
                    updates = service.WaitForUpdates(_sic.propertyCollector, version);
                    version = updates.version;
                    if ((updates != null) && (updates.filterSet != null))
                    {
                        foreach (PropertyFilterUpdate filtup in updates.filterSet)
                        {
                            objupary = filtup.objectSet;
                            objup = null;
                            for (int oidx = 0; oidx < objupary.Length; oidx++)
                            {
                                objup = objupary[oidx];
                                // The first update reports objects as enter, so initial values are
                                // captured even if the end state already holds.
                                if (objup.kind == ObjectUpdateKind.modify ||
                                	objup.kind == ObjectUpdateKind.enter ||
                                	objup.kind == ObjectUpdateKind.leave)
                                {
                                    foreach (PropertyChange propchg in objup.changeSet)
                                    {
                                        UpdateValues(endWaitProps, endVals, propchg);
                                        UpdateValues(filterProps, filterVals, propchg);
                                    }
                                }
                            }
                        }
                        // Check if the expected values have been reached and exit the loop if done.
                        // Also exit the WaitForUpdates loop if this is the case.
                        for (int chgidx = 0; chgidx < endVals.Length && !reached; chgidx++)
                        {
                            for (int valueidx = 0; valueidx < expectedVals[chgidx].Length && !reached; valueidx++)
                            {
                                // expectedVals[chgidx] lists the accepted values for
                                // endWaitProps[chgidx]. For a task, a state of either success or
                                // error stops the wait. Equals on the boxed enum compares by
                                // value.
                                reached = expectedVals[chgidx][valueidx].Equals(endVals[chgidx]) || reached;
                            }
                        }
                    }
                }
                // Destroy the filter when we are done.
                service.DestroyPropertyFilter(filterSpecRef);
                // result[0] corresponds to filterProps[0], which callers rely on.
                return filterVals;
            }
            catch (Exception ex)
            {
                writetrace("Error in WaitForValues" + ex.ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Waits until the task's info.state is success or error. Returns "sucess", spelled exactly
        /// so, on success, and callers compare against that literal. Otherwise it returns "Error
        /// Occured" and, when a fault is present, sets error to its localized message.
        /// </summary>
        public string WaitForTask(ref VimService service,ref ServiceContent _sic, ManagedObjectReference taskmor,ref string error)
        {
            try
            {
                Object[] result = WaitForValues(ref service, ref _sic, taskmor,
                new string[] { "info.state", "info.error" },
                new string[] { "state" },
                new Object[][] { new Object[] { TaskInfoState.success, TaskInfoState.error } });
                // If WaitForValues failed, result[0] is null; Equals then throws and the catch
                // returns "Error Occured".
                if (result[0].Equals(TaskInfoState.success))
                    return "sucess";
                // The full TaskInfo is read again to obtain the fault details, because the wait
                // only keeps the state and error values.
                TaskInfo tinfo = (TaskInfo)GetDynamicProperty(ref service, ref _sic, taskmor, "info");
                LocalizedMethodFault fault = tinfo.error;
                if (fault != null)
                {
                    error = fault.localizedMessage;
                    writetrace("task info" + tinfo.state.ToString());
                    writetrace("Failure taask" + fault.fault.ToString());
                    writetrace("Message " + fault.localizedMessage);
                }
                return ("Error Occured");
            }
            catch (Exception ex)
            {
                writetrace("Error in Waitfortask " + ex.ToString());
            }
            return "Error Occured";
        }

        /// <summary>
        /// Looks up the VM's snapshot tree, finds snapshotid with traverseSnapshotInTree and
        /// removes it, returning true only when the removal task reports success. An empty property
        /// result is treated as nothing to delete and returns true. A VM with no snapshot property
        /// returns false.
        /// </summary>
        private Boolean listSnapshot(ref VimService service, ref ServiceContent _sic, ManagedObjectReference vmMor,string snapshotid)
        {
            try
            {
                writetrace("Entered in listSnapshot_delete");
                ObjectContent[] objContent = GetObjectProperties(ref service,ref _sic, null, vmMor,
                                                   new string[] { "snapshot" });
                if (objContent != null && objContent.Length != 0)
                {

                    DynamicProperty[] dynamicPro = objContent[0].propSet;
                    if (dynamicPro != null && dynamicPro.Length != 0)
                    {
                        // The snapshot property is absent when the VM has no snapshots, which is
                        // why an empty propSet takes the "No Snapshots found" branch.
                        VirtualMachineSnapshotInfo vmsnapInfo = (VirtualMachineSnapshotInfo)dynamicPro[0].val;
                        VirtualMachineSnapshotTree[] sTree = vmsnapInfo.rootSnapshotList;
                        ManagedObjectReference snapmor = traverseSnapshotInTree(sTree, snapshotid, true);
                        // The first boolean is removeChildren, so child snapshots of the matched
                        // one go too; consolidate is left unspecified by the last false.
                        ManagedObjectReference taskmor = service.RemoveSnapshot_Task(snapmor, true, false, false);
                        string error="";
                            if (WaitForTask(ref service, ref _sic, taskmor,ref error).Equals("sucess"))
                            {
                                return true;
                            }
                            return false;
                        
                    }
                    else
                    {
                        writetrace("No Snapshots found");
                        Console.WriteLine("No Snapshots found");
                        return false;
                    }
                }
                else
                    return true;
            }
            catch(Exception ex)
            {
                writetrace("Error in listSnapshot_delete" + ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Same lookup and removal as listSnapshot, but it sleeps 10 s before waiting and, if the
        /// first task does not succeed, issues one more RemoveSnapshot_Task on the same snapshot
        /// after another 10 s. Worst case is about 30 s of sleeping plus task time. Returns true on
        /// either success and false otherwise.
        /// </summary>
        private Boolean listSnapshot_delete(ref VimService service, ref ServiceContent _sic, ManagedObjectReference vmMor, string snapshotid)
        {
            try
            {
                writetrace("Entered in listSnapshot_delete");
                ObjectContent[] objContent = GetObjectProperties(ref service, ref _sic, null, vmMor,
                                                   new string[] { "snapshot" });
                if (objContent != null && objContent.Length != 0)
                {

                    DynamicProperty[] dynamicPro = objContent[0].propSet;
                    if (dynamicPro != null && dynamicPro.Length != 0)
                    {
                        VirtualMachineSnapshotInfo vmsnapInfo = (VirtualMachineSnapshotInfo)dynamicPro[0].val;
                        VirtualMachineSnapshotTree[] sTree = vmsnapInfo.rootSnapshotList;
                        ManagedObjectReference snapmor = traverseSnapshotInTree(sTree, snapshotid, true);
                        ManagedObjectReference taskmor = service.RemoveSnapshot_Task(snapmor, true, false, false);
                        string error="";
                        System.Threading.Thread.Sleep(10000);
                        if (WaitForTask(ref service, ref _sic, taskmor,ref error).Equals("sucess"))
                        {
                            writetrace("First time snapshot success");
                            return true;
                        }
                        try
                        {
                            writetrace("Second  time snapshot delete");
                            System.Threading.Thread.Sleep(10000);
                            // A fresh task is started because the first one has already finished
                            // unsuccessfully.
                            ManagedObjectReference taskmor1 = service.RemoveSnapshot_Task(snapmor, true, false, false);
                            string error1 = "";
                            if (WaitForTask(ref service, ref _sic, taskmor1, ref error1).Equals("sucess"))
                            {
                                writetrace("Second time snapshot success");
                                return true;
                            }
                            else
                            {
                                writetrace("Second time snapshot delete" + error1);
                            }
                            System.Threading.Thread.Sleep(10000);
                        }
                        catch (Exception ex)
                        {
                            writetrace("Second time snapshot Error " +ex.ToString());
                        }
                        return false;
                    }
                    else
                    {
                        writetrace("No Snapshots found");
                        return false;
                    }
                }
                // No object content for the VM is treated as nothing to delete.
                return true;
            }
            catch(Exception ex)
            {
                writetrace("Error in listSnapshot_delete" + ex.ToString());
            }
            return false;
        }
        public void delete_snapshot(string ipaddress,string username,string password,string port,string vmname,string vmxpath,string snapshotname,ref string error, string vcenterip=null)
        {
            try
            {
                try
                {
                    // These ServicePointManager settings are process-wide and stay in force after
                    // this method returns, affecting every later HTTPS request in the process.
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
                    ServicePointManager.DefaultConnectionLimit = 99;
                    ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                writetrace("Entered delete_snapshot  function");
                
                    VimService service;
                    ManagedObjectReference serviceinstance = new ManagedObjectReference();
                    ServiceContent _sic = null;
                    // ServiceInstance is the fixed root object of the vSphere API, from which the
                    // ServiceContent is fetched.
                    serviceinstance.type = "ServiceInstance";
                    serviceinstance.Value = "ServiceInstance";
                    service = new VimService();
                    // Timeout is in milliseconds: 60,000,000 ms is about 16.7 hours.
                    service.Timeout = 60000000;
                    service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk";
                    // The cookie container keeps the session cookie set by Login; without it later
                    // calls would not be part of the logged-in session.
                    service.CookieContainer = new System.Net.CookieContainer();
                    try
                    {
                        _sic = service.RetrieveServiceContent(serviceinstance);
                    }
                    catch(Exception ex)
                    {
                        error = ex.ToString();
                        return;
                    }
                    
                    try
                    {
                        service.Login(_sic.sessionManager, username, password, null);
                    }
                    catch(Exception ex)
                    {
                        error = ex.ToString();
                        return;
                    }
                    writetrace("Connected");
                    bool allvm = false;
                    if (vcenterip != null)
                        allvm = true;
                    List<ObjectContent[]> vmlists = new List<ObjectContent[]>();
                    ObjectContent[] vms = null;
                    if (!allvm)
                    {
                        vms = getvirtualmachinesproperties(ref service, ref  _sic);
                        vmlists.Add(vms);
                    }
                    else
                        vmlists = getDCmachinesproperties(ref service, ref  _sic, vcenterip);
                    foreach (ObjectContent[] vmlist in vmlists)
                    {
                        try
                        {
                            foreach (ObjectContent oc in vmlist)
                            {
                                try
                                {
                                    ManagedObjectReference vmmor = oc.obj;
                                    // Each VM's config is fetched separately, one round trip per
                                    // VM.
                                    VirtualMachineConfigInfo vmc = (VirtualMachineConfigInfo)GetDynamicProperty(ref service, ref _sic, vmmor, "config");
                                    string pathvm = vmc.files.vmPathName;
                                    if (vcenterip != null)
                                        allvm = true;
                                    // The match is an exact, case-sensitive string comparison of
                                    // the datastore path. A success never clears error, so one
                                    // failed match leaves it set.
                                    if (pathvm == vmxpath)
                                    {
                                        if (!listSnapshot_delete(ref service, ref _sic, vmmor, snapshotname))
                                            error = "Unable to delete the snapshot " + snapshotname;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    writetrace("Error in delete_snapshot properties inside list" + ex.ToString());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            writetrace("Error in delete_snapshot properties list" + ex.ToString());
                        }
                    }
                    try
                    {
                        // Logout still runs after per-VM failures, because those are caught inside
                        // the loops.
                        service.Logout(_sic.sessionManager);
                    }
                    catch (Exception ex)
                    {
                        writetrace("Error in Logout" + ex.ToString());
                    }
                }
                catch (Exception ex)
                {
                    writetrace("Error in delete_snapshot" + ex.ToString());
                }
            }
            catch(Exception ex)
            {
                writetrace("Error delete_snapshot  function" + ex.ToString());
            }
        }
        /// <summary>
        /// With termcomp false, returns true only when the first line of sch_term_vmware.txt in the
        /// get_iblocalpath folder is exactly "3"; a missing or unreadable file gives false. With
        /// termcomp true, it overwrites sch_term_vmware_cmp.txt with "3" and returns false.
        /// </summary>
        public bool checkforcancel(string filename,bool termcomp)
        {
            bool res = false;
            string filepath = get_iblocalpath();
            if (!termcomp)
            {
                filepath = filepath + "\\sch_term_vmware.txt";
                try
                {
                    System.IO.StreamReader sr = new System.IO.StreamReader(filepath, Encoding.ASCII);
                    if (sr != null)
                    {
                        string line = sr.ReadLine();
                        if (line == "3")
                        {
                            res = true;
                        }
                        else
                        {
                            res = false;
                        }
                        sr.Close();
                    }
                }
                catch
                {
                    res = false;
                }
                return res;
            }
            else
            {
                filepath = filepath + "\\sch_term_vmware_cmp.txt";
                try
                {
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(filepath, false, Encoding.ASCII);
                    if (sw != null)
                    {
                        sw.WriteLine("3");
                        sw.Close();
                    }
                }
                catch
                {
                    res = false;
                }
            }
            return res;
        }
        /// <summary>
        /// Writes the disk-library config file. For sTraceinfo "6.5", "6.7", "7.0" or "8.0" it goes
        /// to "bin 6.5\config"; any other value first sets the VerifySSLCertificates registry value
        /// and uses "bin\config". LogLevel=6 is always written, and VerifySSLCertificates=0 is
        /// written for every value except "6.5" and "6.7", so "7.0" and "8.0" get it in "bin 6.5".
        /// The file is overwritten each time.
        /// </summary>
        public void writeconfig()
        {
            try
            {
                string infoPath = "";
                string thisassemblyfolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (sTraceinfo == "6.5" || sTraceinfo=="6.7" || sTraceinfo=="7.0" || sTraceinfo=="8.0")
                {
                    System.IO.Directory.CreateDirectory(thisassemblyfolder + "\\bin 6.5");
                    infoPath = thisassemblyfolder + "\\bin 6.5\\config";
                }
                else
                {
                    try
                    {
                        Microsoft.Win32.RegistryKey key;
                        // A registry failure here is ignored, so the config file is still written.
                        key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Wow6432Node\\VMware, Inc.\\VMware Virtual Disk Development Kit");
                        key.SetValue("VerifySSLCertificates", 0);
                        key.Close();
                    }
                    catch(Exception ex)
                    {
                        ;
                    }

                    System.IO.Directory.CreateDirectory(thisassemblyfolder + "\\bin");
                    infoPath = thisassemblyfolder + "\\bin\\config";
                }
                StreamWriter sw1 = new StreamWriter(infoPath);
                if (sw1 != null)
                {
                    sw1.WriteLine("vixDiskLib.transport.LogLevel=6");
                    if (sTraceinfo != "6.5" && sTraceinfo!="6.7")
                        sw1.WriteLine("vixDiskLib.VerifySSLCertificates=0");
                    sw1.Close();
                }
            }
            catch ( Exception ex)
            {
                writetrace("Error in writing the config" + ex.ToString());
            }
        }
        /// <summary>
        /// Appends one timestamped line to a trace file next to the assembly. The "bin 6.5" file is
        /// used for the same sTraceinfo values as writeconfig, and "bin" otherwise. The file is
        /// opened and closed on every call, and every error is swallowed, so logging never throws
        /// into callers.
        /// </summary>
        public static void writetrace(string tracecontent)
        {
            try
            {
                StreamWriter traceinfo = null;
                string trace_path = "";
                string thisassemblyfolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (sTraceinfo == "6.5" || sTraceinfo=="6.7" || sTraceinfo=="7.0" || sTraceinfo=="8.0")
                {
                    if (!System.IO.Directory.Exists(thisassemblyfolder + "\\bin 6.5"))
                        System.IO.Directory.CreateDirectory(thisassemblyfolder + "\\bin 6.5");
                    traceinfo = new StreamWriter(thisassemblyfolder + "\\bin 6.5\\vmwarebkptrace6.5.txt", true);
                }
                else
                {
                    if (!System.IO.Directory.Exists(thisassemblyfolder + "\\bin"))
                        System.IO.Directory.CreateDirectory(thisassemblyfolder + "\\bin");
                    traceinfo = new StreamWriter(thisassemblyfolder + "\\bin\\vmwarebkptrace.txt", true);
                }
                if(traceinfo!=null)
                {
                    DateTime dateTime = DateTime.Now;
                    // The '/' in a custom format is replaced by the current culture's date
                    // separator; hours are 24-hour without a leading zero, to minute precision.
                    string timedate = dateTime.ToString("MM/dd/yyyy H:mm");
                    traceinfo.WriteLine(timedate + " :: " +tracecontent);
                    traceinfo.Close();
                }
            }
            catch (Exception ex)
            {
                ;
            }
        }
        /// <summary>
        /// Builds one PropertyFilterSpec from typeinfo, whose rows are a type name followed by
        /// property names, and runs it through retrievePropertiesEx from root, or the root folder
        /// when root is null. With recurse, buildFullTraversal's selection specs let the collector
        /// walk the inventory below root. Returns null for null or empty typeinfo, and on an
        /// exception a one-element array holding null.
        /// </summary>
        public ObjectContent[] GetContentsRecursively(ref VimService service, ref ServiceContent content, ManagedObjectReference collector, ManagedObjectReference root, string[][] typeinfo, bool recurse)
        {
            ObjectContent[] retVal = new ObjectContent[1];
            try
            {
                writetrace("Entered GetContentsRecursively");
                if (typeinfo == null || typeinfo.Length == 0)
                {
                    return null;
                }
                ManagedObjectReference usecoll = collector;
                if (usecoll == null)
                {
                    // A null collector falls back to the session's default property collector.
                    usecoll = content.propertyCollector;
                }
                ManagedObjectReference useroot = root;
                if (useroot == null)
                {
                    useroot = content.rootFolder;
                }

                SelectionSpec[] selectionSpecs = null;
                if (recurse)
                {
                    selectionSpecs = buildFullTraversal();
                }

                PropertySpec[] pSpecs = BuildPropertySpecArray(typeinfo);

                // Now create Object Spec
                PropertyFilterSpec pfSpec = new PropertyFilterSpec();
                pfSpec.propSet = pSpecs;
                pfSpec.objectSet = new ObjectSpec[1] { new ObjectSpec() };
                pfSpec.objectSet[0].obj = useroot;
                // skip false makes root itself part of the result when its type matches.
                pfSpec.objectSet[0].skip = false;
                pfSpec.objectSet[0].selectSet = selectionSpecs;
                return retrievePropertiesEx(ref service, usecoll,new PropertyFilterSpec[] { pfSpec }, null);
            }
            catch (Exception ex)
            {
                writetrace("Error in getcontentsrecursively" + ex.ToString());
            }
            return retVal;
        }
        /// <summary>
        /// Returns an ArrayList of object[] { mor, name } for each object of the given type found
        /// below root; name stays null when no property came back. A null type accepts every
        /// object. Any error, including the null-entry array GetContentsRecursively returns on
        /// failure, ends in an empty list.
        /// </summary>
        public ArrayList GetDecendentMoRefs(ref VimService service ,ref ServiceContent content, ManagedObjectReference root, string type)
        {
            ArrayList retVal = new ArrayList();
            try
            {
                writetrace("Entered GetDecendentMoRefs");
                string[][] typeInfo = new string[][] { new string[] { type, "name" } };


                ObjectContent[] ocary = GetContentsRecursively(ref service, ref content, null, root,
                                               typeInfo, true);
                ArrayList retval = new ArrayList();
                if (ocary == null || ocary.Length == 0)
                {
                    return retval;
                }
                ManagedObjectReference mor = null;
                DynamicProperty[] propAry = null;
                String name = null;
                for (int oci = 0; oci < ocary.Length; ++oci)
                {
                    ObjectContent oc = ocary[oci];
                    mor = oc.obj;
                    propAry = oc.propSet;
                    if (type == null || (type != null && mor.type.Equals(type)))
                    {
                        if (propAry.Length != 0)
                        {
                            // Only "name" was requested, so the first property value is the
                            // object's name.
                            name = (string)propAry[0].val;
                        }
                        retval.Add(new Object[] { mor, name });
                        // Reset so a later object without properties does not inherit this name.
                        name = null;
                    }
                }
                return retval;
            }
            catch(Exception ex)
            {
                writetrace("Entered GetDecendentMoRefs" + ex.ToString());
            }
            return retVal;
            
        }
        
        //Caller must check if returned val is null
        public ManagedObjectReference GetFirstDecendentMoRef(ref VimService service, ref ServiceContent content, ManagedObjectReference root, string type)
        {
            ManagedObjectReference retVal = null;
            try
            {
                writetrace("Entered GetFirstDecendentMoRef");
                ArrayList morefs = GetDecendentMoRefs(ref service, ref content, root, type);
                // The first entry is whatever order the property collector returned; nothing here
                // sorts the results.
                if (morefs.Count > 0)
                {
                    retVal = (ManagedObjectReference)((object[])morefs[0])[0];
                }
                else
                {
                    writetrace("Unable to find " + type + " in Inventory");
                }
            }
            catch(Exception ex)
            {
                writetrace("Error in GetFirstDecendentMoRef" + ex.ToString());
            }
            return retVal;
            
        }

        /// <summary>
        /// Builds an add-operation spec for a PCNet32 network card backed by the network netName
        /// and labelled nicName. The server generates the MAC address.
        /// </summary>
        private static VirtualDeviceConfigSpec createNicSpec(string netName, string nicName)
        {
            VirtualDeviceConfigSpec nicSpec = new VirtualDeviceConfigSpec();
            nicSpec.operation = VirtualDeviceConfigSpecOperation.add;

            VirtualEthernetCard nic = new VirtualPCNet32();
            VirtualEthernetCardNetworkBackingInfo nicBacking = new VirtualEthernetCardNetworkBackingInfo();
            nicBacking.deviceName = netName;
            Description info = new Description();
            info.label = nicName;
            info.summary = netName;
            nic.deviceInfo = info;
            // type: "generated", "manual", "assigned" by VC
            nic.addressType = "generated";
            nic.backing = nicBacking;
            // Key 0 is a placeholder in the spec; it does not name an existing device.
            nic.key = 0;
            nicSpec.device = nic;
            return nicSpec;
        }

        /// <summary>
        /// Builds an add-and-create spec for a thin-provisioned flat disk of diskSizeKB kilobytes
        /// at unit 0 of controller cKey. For example, 1048576 KB is 1 GiB. The backing file name
        /// gives only "[dsName]", so no file path is chosen here.
        /// </summary>
        private static VirtualDeviceConfigSpec createDiskSpec(string dsName, int cKey, long diskSizeKB, string diskMode)
        {
            VirtualDeviceConfigSpec diskSpec = new VirtualDeviceConfigSpec();
            try
            {
                writetrace("Entered createDiskSpec");
                diskSpec.operation = VirtualDeviceConfigSpecOperation.add;
                diskSpec.fileOperation = VirtualDeviceConfigSpecFileOperation.create;
                VirtualDisk vd = new VirtualDisk();

                vd.capacityInKB = diskSizeKB;
                diskSpec.device = vd;
                vd.key = 0;
                vd.unitNumber = 0;
                // cKey must equal the key given to createScsiSpec in the same reconfiguration, so
                // the disk attaches to that controller.
                vd.controllerKey = cKey;

                VirtualDiskFlatVer2BackingInfo diskfileBacking = new VirtualDiskFlatVer2BackingInfo();
                string fileName = "[" + dsName + "]";
                diskfileBacking.fileName = fileName;
                diskfileBacking.diskMode = diskMode;
                diskfileBacking.thinProvisioned = true;
                vd.backing = diskfileBacking;
                return diskSpec;
            }
            catch (Exception ex)
            {
                writetrace("Error in createDiskSpec " + ex.ToString());
            }
            return diskSpec;
        }

        /// <summary>
        /// Builds an add-operation spec for an LSI Logic SCSI controller on bus 0 without bus
        /// sharing. Its key cKey is what createDiskSpec's controllerKey refers to.
        /// </summary>
        private static VirtualDeviceConfigSpec createScsiSpec(int cKey)
        {
            VirtualDeviceConfigSpec scsiSpec = new VirtualDeviceConfigSpec();
            try
            {
                writetrace("Entered createScsiSpec ");
                scsiSpec.operation = VirtualDeviceConfigSpecOperation.add;
                VirtualLsiLogicController scsiCtrl = new VirtualLsiLogicController();
                scsiCtrl.key = cKey;
                scsiCtrl.busNumber = 0;
                scsiCtrl.sharedBus = VirtualSCSISharing.noSharing;
                scsiSpec.device = scsiCtrl;
                return scsiSpec;
            }
            catch(Exception ex)
            {
               writetrace("Error  in createScsiSpec " + ex.ToString());
            }
            return scsiSpec;
        }
        /// <summary>
        /// Reads one property through GetDynamicProperty and casts it to string. A non-string value
        /// throws InvalidCastException and yields null, as does any other error.
        /// </summary>
        public string getProp(ref VimService service, ref ServiceContent content, ManagedObjectReference obj, string prop)
        {
            string retVal = null;
            try
            {
                writetrace("Entered getProp");
                retVal = (string)GetDynamicProperty(ref service, ref content, obj, prop);
            }
            catch (Exception ex)
            {
                writetrace("Error in getProp");
            }
            return retVal;
        }
        /// <summary>
        /// Keeps each reference in mors whose every filter pair { property, expected } matches. A
        /// null expected value puts no constraint on that property. For example, { { "name", "vm1"
        /// } } keeps only objects named exactly "vm1", since the comparison is ordinal and
        /// case-sensitive. Each test costs one property fetch, and an exception returns the matches
        /// collected so far.
        /// </summary>
        private ArrayList filterMOR(ref VimService service, ref ServiceContent content, ArrayList mors, string[][] filter)
        {
            ArrayList retVal = new ArrayList();
            try
            {
                writetrace("Entered filterMOR");
                for (int i = 0; i < mors.Count; i++)
                {
                    bool passed = true;
                    for (int j = 0; j < filter.Length; j++)
                    {
                        String prop = filter[j][0];
                        String val = filter[j][1];
                        String propval = getProp(ref service, ref content, (ManagedObjectReference)mors[i], prop);
                        if (val != null)
                        {
                            if (propval != null || val != null)
                            {
                                if (propval == null && val != null)
                                {
                                    passed = false;
                                    // Setting j past the end stops testing further filters once
                                    // one has failed.
                                    j = filter.Length + 1;
                                }
                                else if (!propval.Equals(val))
                                {
                                    passed = false;
                                    j = filter.Length + 1;
                                }
                            }
                        }
                    }
                    if (passed)
                    {
                        retVal.Add(mors[i]);
                    }
                }
            }
            catch(Exception ex)
            {
                writetrace("Error filterMOR " + ex.ToString());
            }
            return retVal;
        }
    }
}
