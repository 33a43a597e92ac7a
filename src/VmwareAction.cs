/*
 * Queries a vSphere inventory through the Vim25 property collector and turns the results into
 * lists of virtual machines with their VMX paths, disk file chains, disk summaries and power
 * states. buildFullTraversal and BuildPropertySpecArray together form a PropertyFilterSpec rooted
 * at the service content's root folder. retrievePropertiesEx sends it and follows continuation
 * tokens until every page is read. For each VM found, GetDynamicProperty (through
 * GetObjectProperties) makes one more call to fetch its config. The same file also searches a VM's
 * snapshot tree to remove a snapshot, reads a local path file and reads a per-VM cancel flag from
 * an INI file. Errors are logged through writetrace and swallowed, so callers get empty, partial
 * or null results rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using Vim25Api;
using System.Runtime.InteropServices;
using System.Management.Automation.Runspaces;
using System.Management.Automation;

namespace VmwareBackup
{
    public partial class Vmware
    {
        private static Hashtable problem2text_;
        private Hashtable request2problems_;
        /// <summary>
        /// Win32 INI-file functions from kernel32; GetPrivateProfileString is what get_cancelstatus
        /// uses to read the cancel flag.
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern Int32 GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);


        /// <summary>
        /// Builds the named TraversalSpec set that lets the property collector walk from the root
        /// folder through datacenters, folders, compute resources, hosts and resource pools down to
        /// virtual machines. Specs refer to each other only by name through SelectionSpec entries,
        /// so every name placed in a selectSet must match the name of a spec in the returned array;
        /// renaming one side without the other silently cuts that branch of the walk. The
        /// GetVirtualMachines methods assign the result to ObjectSpec.selectSet.
        /// </summary>
        public SelectionSpec[] buildFullTraversal()
        {
            //TraversalSpec for ResourcePool => VirtualMachine
            try
            {
                writetrace("Entered buildFullTraversal");
                // rpToVm has no selectSet because it ends at virtual machines, the objects being
                // collected.
                TraversalSpec rpToVm = new TraversalSpec();
                rpToVm.name = "rpToVm";
                rpToVm.type = "ResourcePool";
                rpToVm.path = "vm";
                rpToVm.skip = false;
                rpToVm.skipSpecified = true;
                //TraversalSpec for ResourcePool => ResourcePool
                TraversalSpec rpToRp = new TraversalSpec();
                rpToRp.name = "rpToRp";
                rpToRp.type = "ResourcePool";
                rpToRp.path = "resourcePool";
                rpToRp.skip = false;
                rpToRp.skipSpecified = true;
                // rpToRp names itself so nested resource pools are followed to any depth, and
                // names rpToVm so the VMs in every nested pool are reached.
                rpToRp.selectSet = new SelectionSpec[2];

                rpToRp.selectSet[0] = new SelectionSpec();
                rpToRp.selectSet[0].name = "rpToRp";
                rpToRp.selectSet[1] = new SelectionSpec();
                rpToRp.selectSet[1].name = "rpToVm";

                //TraversalSpec for ComputeResource => ResourcePool
                TraversalSpec crToRp = new TraversalSpec();
                crToRp.name = "crToRp";
                crToRp.type = "ComputeResource";
                crToRp.path = "resourcePool";
                crToRp.skip = false;
                crToRp.skipSpecified = true;
                // crToRp enters the root resource pool of a compute resource and hands off to the
                // two pool specs.
                crToRp.selectSet = new SelectionSpec[2];

                crToRp.selectSet[0] = new SelectionSpec();
                crToRp.selectSet[0].name = "rpToRp";
                crToRp.selectSet[1] = new SelectionSpec();
                crToRp.selectSet[1].name = "rpToVm";

                //TraversalSpec for ComputeResource => HostSystem
                TraversalSpec crToH = new TraversalSpec();
                crToH.name = "crToH";
                crToH.type = "ComputeResource";
                crToH.path = "host";
                crToH.skip = false;
                crToH.skipSpecified = true;
                //TraversalSpec for Datacenter => Host folder
                TraversalSpec dcToHf = new TraversalSpec();
                dcToHf.name = "dcToHf";
                dcToHf.type = "Datacenter";
                dcToHf.path = "hostFolder";
                dcToHf.skip = false;
                dcToHf.selectSet = new SelectionSpec[1];
                dcToHf.selectSet[0] = new SelectionSpec();
                dcToHf.selectSet[0].name = "visitFolders";
                //TraversalSpec for Datacenter => VmFolder
                TraversalSpec dcToVmf = new TraversalSpec();
                dcToVmf.name = "dcToVmf";
                dcToVmf.type = "Datacenter";
                dcToVmf.path = "vmFolder";
                dcToVmf.skip = false;
                dcToVmf.skipSpecified = true;
                dcToVmf.selectSet = new SelectionSpec[1];
                dcToVmf.selectSet[0] = new SelectionSpec();
                dcToVmf.selectSet[0].name = "visitFolders";
                //TraversalSpec for HostSystem => VM
                TraversalSpec HToVm = new TraversalSpec();
                HToVm.name = "HToVm";
                HToVm.type = "HostSystem";
                HToVm.path = "vm";
                HToVm.skip = false;
                HToVm.skipSpecified = true;
                HToVm.selectSet = new SelectionSpec[1];
                HToVm.selectSet[0] = new SelectionSpec();
                HToVm.selectSet[0].name = "visitFolders";

                //TraversalSpec for Data center yto Network
                TraversalSpec dctonw = new TraversalSpec();
                dctonw.name = "dctonw";
                dctonw.type = "Datacenter";
                dctonw.path = "networkFolder";
                dctonw.skip = false;
                dctonw.skipSpecified = true;
                dctonw.selectSet = new SelectionSpec[1];
                dctonw.selectSet[0] = new SelectionSpec();
                dctonw.selectSet[0].name = "visitFolders";
                // TraversalSpec to get to the all the child entities from a Folder
                TraversalSpec visitFolders = new TraversalSpec();
                visitFolders.name = "visitFolders";
                visitFolders.type = "Folder";
                visitFolders.path = "childEntity";
                visitFolders.skip = false;
                visitFolders.skipSpecified = true;
                visitFolders.selectSet = new SelectionSpec[8];
                visitFolders.selectSet[0] = new SelectionSpec();
                visitFolders.selectSet[0].name = "visitFolders";
                visitFolders.selectSet[1] = new SelectionSpec();
                visitFolders.selectSet[1].name = "dcToHf";
                visitFolders.selectSet[2] = new SelectionSpec();
                visitFolders.selectSet[2].name = "dcToVmf";
                visitFolders.selectSet[3] = new SelectionSpec();
                visitFolders.selectSet[3].name = "crToH";
                visitFolders.selectSet[4] = new SelectionSpec();
                visitFolders.selectSet[4].name = "crToRp";
                visitFolders.selectSet[5] = new SelectionSpec();
                visitFolders.selectSet[5].name = "HToVm";
                visitFolders.selectSet[6] = new SelectionSpec();
                visitFolders.selectSet[6].name = "rpToVm";
                visitFolders.selectSet[7] = new SelectionSpec();
                visitFolders.selectSet[7].name = "dctonw";

                // Every spec referred to by name above is included here so that each name
                // resolves; dropping one leaves the references to it unresolved.
                return (new SelectionSpec[] { visitFolders, dcToVmf, dctonw, dcToHf, crToH, crToRp, rpToRp, HToVm, rpToVm });
            }
            catch (Exception ex)
            {
                // On failure the error is logged, and instead of null an array of unnamed
                // SelectionSpec objects is returned.
                writetrace("Error in buildtraversall " + ex.ToString());
            }
            return new SelectionSpec[] { new SelectionSpec(), new SelectionSpec(), new SelectionSpec(), new SelectionSpec(), new SelectionSpec(), new SelectionSpec(), new SelectionSpec(), new SelectionSpec() };
        }

        /// <summary>
        /// Turns rows of the form {typeName, path1, path2, ...} into one PropertySpec per distinct
        /// type name. Rows that share a type are merged, and a path that repeats is kept once
        /// because each type's Hashtable is used as a set. Example:
        /// {{"VirtualMachine","name","runtime.powerState"}} yields one spec with type
        /// VirtualMachine, all false and a two-entry pathSet. A row holding only a type name leaves
        /// its set empty, so that spec has all set to true and asks for every property of the type.
        /// </summary>
        public PropertySpec[] BuildPropertySpecArray(string[][] typeinfo)
        {
            ArrayList pSpecs = new ArrayList();
            try
            {
                writetrace("Entered BuildPropertySpecArray");
                // Maps each type name to a Hashtable whose keys are the requested property paths;
                // the values are empty strings and only the keys are read later.
                Hashtable tSpecToPset = new Hashtable();
                for (int ti = 0; ti < typeinfo.Length; ++ti)
                {
                    // A null or empty row throws when indexed and this catch drops just that row,
                    // so the other rows still produce specs.
                    try
                    {
                        Hashtable pset = (Hashtable)tSpecToPset[typeinfo[ti][0]];
                        if (pset == null)
                        {
                            pset = new Hashtable();
                            tSpecToPset[typeinfo[ti][0]] = pset;
                        }
                        // first makes the inner loop skip index 0 of each row, which holds the
                        // type name rather than a property path.
                        bool first = false;
                        for (int pi = 0; pi < typeinfo[ti].Length; ++pi)
                        {
                            try
                            {
                                string prop = typeinfo[ti][pi];

                                if (!first)
                                {
                                    first = true;

                                    continue;
                                }
                                // The Contains check keeps the first entry for a repeated path;
                                // the row {"VirtualMachine","name","name"} still gives a single
                                // "name" key.
                                if (!pset.Contains(prop))
                                {
                                    pset[prop] = string.Empty;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                foreach (string type in tSpecToPset.Keys)
                {
                    try
                    {
                        PropertySpec pSpec = new PropertySpec();
                        Hashtable pset = (Hashtable)tSpecToPset[type];
                        pSpec.type = type;
                        // all is true only when no paths were given for the type; pathSet is then
                        // an empty array.
                        pSpec.all = pset.Count == 0;
                        pSpec.allSpecified = true;
                        pSpec.pathSet = new string[pset.Count];
                        int pi = 0;
                        // Hashtable enumeration order is not insertion order, so pathSet may not
                        // follow the input row; the callers in this file match returned properties
                        // by dp.name, never by position.
                        foreach (string pathString in pset.Keys)
                        {
                            pSpec.pathSet[pi++] = pathString;
                        }
                        pSpecs.Add(pSpec);
                    }
                    catch (Exception)
                    {
                    }

                }
                return ((PropertySpec[])pSpecs.ToArray(typeof(PropertySpec)));
            }
            catch (Exception ex)
            {
                writetrace("Entered BuildPropertySpecArray " + ex.ToString());
            }
            // Reached only after the outer catch; it returns whatever specs were built before the
            // failure.
            return ((PropertySpec[])pSpecs.ToArray(typeof(PropertySpec)));
        }

        /// <summary>
        /// Gets the properties of the Managed object specified. 
        /// </summary>
        /// <param name="_service">The web service</param>
        /// <param name="propertyCollector">PropertyCollector</param>
        /// <param name="specs">PropertyFilterSpecs</param>
        /// <param name="maxObjects">max objects</param>
        /// <returns>ObjectContents - the results</returns>
        public ObjectContent[] retrievePropertiesEx(ref VimService _service, ManagedObjectReference propertyCollector,
            PropertyFilterSpec[] specs, int? maxObjects)
        {
            // ret gathers objects from every page, so a failure part way through still returns the
            // pages already read.
            List<ObjectContent> ret = new List<ObjectContent>();
            try
            {
                writetrace("Entered retrievePropertiesEx");
                // A null maxObjects leaves maxObjectsSpecified false, so no limit is sent and the
                // server chooses the page size; a value such as 100 caps each page at 100 objects.
                RetrieveResult results = _service.RetrievePropertiesEx(propertyCollector,
                    specs, new RetrieveOptions() { maxObjects = maxObjects.GetValueOrDefault(), maxObjectsSpecified = maxObjects.HasValue });

                // A null first result leaves ret empty, so the method returns a zero-length array,
                // not null.
                if (results != null)
                {
                    string _token = results.token;
                    ret.AddRange(results.objects.AsEnumerable());
                    // A non-empty token means more pages remain. Each page is fetched with
                    // ContinueRetrievePropertiesEx until the token comes back null or empty, or a
                    // page fails or comes back null.
                    while (_token != null && !String.Empty.Equals(_token))
                    {
                        try
                        {
                            results = _service.ContinueRetrievePropertiesEx(propertyCollector, _token);
                            // The token is cleared before the null check so that a null page ends
                            // the loop instead of sending the old token again.
                            _token = null;
                            if (results != null)
                            {
                                _token = results.token;
                                ret.AddRange(results.objects.AsEnumerable());
                            }
                        }
                        catch (Exception ex)
                        {
                            writetrace("Error in retrievePropertiesEx loop" + ex.ToString());
                            // A failed continuation stops paging; the objects already in ret are
                            // still returned.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writetrace("Error in retrievePropertiesEx" + ex.ToString());
            }
            // Never returns null: the result is every object read, or an empty array when the
            // first call failed.
            return ret.ToArray();
        }



        /// <summary>
        /// Fetches chosen properties of a single managed object, with no traversal to other
        /// objects. A null mobj returns null at once, and a null collector falls back to the
        /// property collector in the service content. On an exception the method returns a
        /// one-element array whose only entry is null, so callers can get null, that array, or the
        /// real results.
        /// </summary>
        public ObjectContent[] GetObjectProperties(
            ref VimService service,
            ref ServiceContent _sic,
            ManagedObjectReference collector,
            ManagedObjectReference mobj,
            string[] properties)
        {
            ObjectContent[] objcall = new ObjectContent[1];
            try
            {
                if (mobj == null)
                {
                    writetrace("returning null from GetObjectProperties");
                    return null;
                }
                ManagedObjectReference collectorToUse = collector;
                if (collector == null)
                    collectorToUse = _sic.propertyCollector;

                // Create Property Spec
                PropertyFilterSpec spec = new PropertyFilterSpec();
                spec.propSet = new PropertySpec[] {
                                                new PropertySpec()
                                                    };
                // A null or empty properties array asks for every property; allSpecified follows
                // all, so all is only sent to the server when it is true.
                spec.propSet[0].all = (properties == null || properties.Length == 0);
                spec.propSet[0].allSpecified = spec.propSet[0].all;
                spec.propSet[0].type = mobj.type;
                spec.propSet[0].pathSet = properties;
                spec.objectSet = new ObjectSpec[]
                                                    {
                                                        new ObjectSpec ()
                                                    };
                spec.objectSet[0].obj = mobj;
                // skip false puts the object itself in the results; with no selectSet nothing
                // beyond it is visited.
                spec.objectSet[0].skip = false;
                ObjectContent[] result = retrievePropertiesEx(
                   ref service,
                   collectorToUse,
                   new PropertyFilterSpec[] { spec },
                   null);
                return result;
            }
            catch (Exception ex)
            {
                writetrace("Error in getobjectproperties" + ex.ToString());

            }
            return objcall;
        }

        /// <summary>
        /// Returns the value of one property of mor, or null when the object or the property comes
        /// back empty. The GetVirtualMachines methods call it once per VM with "config", so each VM
        /// costs one more round trip to the server. An empty array from GetObjectProperties throws
        /// when indexed at [0], and the catch turns that into a null return as well.
        /// </summary>
        public object GetDynamicProperty(
            ref VimService service,
            ref ServiceContent content,
            ManagedObjectReference mor,
            string propertyName)
        {
            object ret = null;
            try
            {
                writetrace("Entered GetDynamicProperty");
                ObjectContent[] propsArr = GetObjectProperties(ref service, ref content, null, mor, new string[] { propertyName });

                object propValue = null;
                if (propsArr != null)
                {
                    DynamicProperty[] dps = propsArr[0].propSet;
                    if (dps != null)
                    {
                        // Only the first returned property is read, which matches the single-name
                        // array passed above.
                        object val = dps[0].val;
                        var type = val.GetType().FullName;
                        propValue = val;
                    }
                }


                return propValue;
            }
            catch (Exception ex)
            {
                writetrace("Error in GetDynamicProperty" + ex.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Returns an array aligned with properties: result[i] holds the value returned under the
        /// name properties[i], or null when the server returned nothing under that name. For
        /// example, with {"name","runtime.powerState"} a returned property named "name" fills
        /// result[0]. Unlike GetObjectProperties it always uses the property collector from _sic.
        /// </summary>
        public object[] getProperties(
            ref ServiceContent _sic,
            ref VimService service,
            ManagedObjectReference moRef,
            String[] properties
            )
        {
            object[] result = new object[1];
            try
            {
                PropertySpec pSpec = new PropertySpec();
                pSpec.type = moRef.type;
                pSpec.pathSet = properties;

                ObjectSpec oSpec = new ObjectSpec();
                oSpec.obj = moRef;

                PropertyFilterSpec pfSpec = new PropertyFilterSpec();
                pfSpec.propSet = new PropertySpec[] { pSpec };
                pfSpec.objectSet = new ObjectSpec[] { oSpec };

                ObjectContent[] ocary = retrievePropertiesEx(ref service, _sic.propertyCollector, new PropertyFilterSpec[] { pfSpec }, null);

                // The result is sized to the request, not to the response, so properties the
                // server leaves out stay null rather than shifting later entries.
                result = new object[properties.Length];

                if (ocary != null)
                {
                    for (int oci = 0; oci < ocary.Length; ++oci)
                    {
                        ObjectContent oc = ocary[oci];
                        DynamicProperty[] dps = oc.propSet;
                        if (dps != null)
                        {
                            for (int dpi = 0; dpi < dps.Length; ++dpi)
                            {
                                DynamicProperty dp = dps[dpi];
                                // Each returned property is compared with every requested name; if
                                // a name is requested twice, both slots get the same value.
                                for (int pi = 0; pi < result.Length; ++pi)
                                {
                                    if (properties[pi].Equals(dp.name))
                                    {
                                        result[pi] = dp.val;
                                    }
                                }
                            }
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                writetrace("Entered error in getProperties" + ex.ToString());

            }
            return result;
        }


        /// <summary>
        /// Depth-first search of a snapshot tree for the first snapshot whose name equals findName,
        /// returning its reference or null. A node is checked before its children, and the loop
        /// condition stops at the first hit, so later siblings are never visited. With print true
        /// each visited name goes to the console. A null findName never matches, so the whole tree
        /// is visited and null is returned.
        /// </summary>
        private ManagedObjectReference traverseSnapshotInTree(
      VirtualMachineSnapshotTree[] snapTree, string findName, Boolean print)
        {
            ManagedObjectReference mor = null;
            try
            {
                if (snapTree == null)
                {
                    writetrace("returning null from traverseSnapshotInTree");
                    return mor;

                }
                writetrace("Entered traverseSnapshotInTree");
                for (int i = 0; (i < snapTree.Length) && (mor == null); i++)
                {
                    VirtualMachineSnapshotTree node = snapTree[i];
                    if (print == true)
                    {
                        Console.WriteLine("Snapshot Name : " + node.name);
                    }
                    writetrace("Entered traverseSnapshotInTree name " + node.name);
                    // When a node matches, its children are not searched; only non-matching nodes
                    // recurse.
                    if (findName != null && node.name.Equals(findName))
                    {

                        mor = node.snapshot;
                        writetrace("Entered traverseSnapshotInTree to find the name " + node.name);
                    }
                    else
                    {
                        VirtualMachineSnapshotTree[] childTree = node.childSnapshotList;
                        mor = traverseSnapshotInTree(childTree, findName, print);
                    }
                }
                return mor;
            }
            catch (Exception ex)
            {
                writetrace("Error in traverseSnapshotInTree name " + ex.ToString());
            }
            return mor;
        }


        /// <summary>
        /// Reads the VM's "snapshot" property, searches its tree for the snapshot named
        /// "testsnapshot1" (printing every visited name), and calls RemoveSnapshot_Task on the
        /// reference it finds. It returns false when the property is absent or when any call
        /// throws. It also returns true when GetObjectProperties gives null or an empty array,
        /// because the whole block is then skipped.
        /// </summary>
        private Boolean listSnapshot(ref VimService service, ref ServiceContent _sic,
              ManagedObjectReference vmMor)
        {
            try
            {
                writetrace("Entered listSnapshot");
                ObjectContent[] objContent = GetObjectProperties(ref service, ref _sic, null, vmMor, new String[] { "snapshot" });
                    if (objContent != null && objContent.Length != 0)
                    {
                        DynamicProperty[] dynProps = objContent[0].propSet;
                        if (dynProps != null && dynProps.Length != 0)
                        {
                            VirtualMachineSnapshotTree[] snapTree =
                               ((VirtualMachineSnapshotInfo)dynProps[0].val).rootSnapshotList;
                            // snapmor is null when no snapshot has that name, and null is passed
                            // on to RemoveSnapshot_Task unchanged.
                            ManagedObjectReference snapmor = traverseSnapshotInTree(snapTree, "testsnapshot1", true);
                          
                                
                            // removeChildren is true, so the snapshots under the match are removed
                            // along with it. The task is started and not waited on, so a true
                            // return means only that the request was sent.
                            service.RemoveSnapshot_Task(snapmor, true, false, false);
                          
                        }
                        else
                        {
                            Console.WriteLine("No Snapshots found");
                            writetrace("No Snapshots found");
                            return false;
                        }
                    }


                return true;
            }
            catch (Exception ex)
            {
                writetrace("Entered listSnapshot" + ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Lists every VM reachable from the root folder and adds one string per VM to
        /// virtualmachine: name, \x0006, VMX path, \x0006, disk file chain, \x0008, then the disk
        /// summaries, each preceded by \x0006. The search requests name and runtime.powerState, but
        /// only the name is read from it; the VMX path and devices come from a separate "config"
        /// fetch per VM. A failure for one VM is logged and that VM is left out, and the rest are
        /// still listed.
        /// </summary>
        protected void GetVirtualMachines_forcreate(ref VimService _serviceobj, ref ServiceContent _sicobj, ref List<string> virtualmachine, object selectedDC = null, string vmName = null)
        {
            try
            {
                writetrace("Entered GetVirtualMachines_forcreate ");
                ManagedObjectReference rootFolder = _sicobj.rootFolder;
                string[][] typeInfo = new string[][]
                   {
                                new string[] { "VirtualMachine","name","runtime.powerState" },
                     };
                ManagedObjectReference collector = _sicobj.propertyCollector;
                SelectionSpec[] selectionSpecs = null;
                selectionSpecs = buildFullTraversal();
                PropertySpec[] propspecary = BuildPropertySpecArray(typeInfo);

                PropertyFilterSpec spec = new PropertyFilterSpec();
                spec.propSet = propspecary;
                spec.objectSet = new ObjectSpec[1];
                spec.objectSet[0] = new ObjectSpec();
                spec.objectSet[0].obj = rootFolder;
                spec.objectSet[0].skip = false;
                spec.objectSet[0].selectSet = selectionSpecs;

                // The traversal starts at the root folder, and the single VirtualMachine
                // PropertySpec keeps only VM objects in the results, even though folders, hosts
                // and pools are passed through on the way.
                ObjectContent[] ocary = retrievePropertiesEx(ref _serviceobj, collector,
                   new PropertyFilterSpec[] { spec }, null);
                foreach (ObjectContent oc in ocary)
                {
                    try
                    {
                        String vmname = "";
                        ManagedObjectReference mr = oc.obj;

                        // A null config makes the next line throw, so that VM is caught below and
                        // left out of the list.
                        VirtualMachineConfigInfo vminfo = (VirtualMachineConfigInfo)GetDynamicProperty(ref _serviceobj, ref _sicobj, mr, "config");
                        String VMXFilePath = vminfo.files.vmPathName;

                        foreach (DynamicProperty dp in oc.propSet)
                        {
                            if (dp.name.Equals("name"))
                            {
                                vmname = (String)dp.val;
                            }
                        }

                        VirtualDevice[] devices = vminfo.hardware.device;
                      
                        string path = "";
                        string diskinfo = "";
                        if (devices != null)
                        {
                            for (int j = 0; j < devices.Length; j++)
                            {
                                try
                                {
                                    // Devices without a file backing, such as controllers, throw
                                    // on this cast or on fileName and are skipped by the empty
                                    // catch.
                                    VirtualDeviceBackingInfo bak = devices[j].backing;
                                    string filename = ((VirtualDeviceFileBackingInfo)(bak)).fileName;
                                    if (filename.ToLower().EndsWith(".vmdk"))
                                    {
                                        string summarydiskinfo = devices[j].deviceInfo.summary;
                                        // The summary is appended before the flat backing cast
                                        // below, so a .vmdk disk with another backing type still
                                        // adds its summary but not its file chain.
                                        diskinfo = diskinfo + "\x0006" + summarydiskinfo;
                                        VirtualDiskFlatVer2BackingInfo pbak = (VirtualDiskFlatVer2BackingInfo)bak;
                                        if (pbak != null)
                                        {
                                            // Walks the parent chain, appending each parent's file
                                            // name after the disk's own file, so the order runs
                                            // from the attached file down to the base. Example:
                                            // "a-000001.vmdk" with parent "a.vmdk" gives
                                            // "a-000001.vmdk\x0006a.vmdk".
                                            do
                                            {
                                                pbak = pbak.parent;
                                                if (pbak != null)
                                                {
                                                    filename = filename + "\x0006" + pbak.fileName;
                                                }
                                            } while (pbak != null);
                                        }
                                        // path is replaced for each .vmdk disk, so it ends up
                                        // holding only the chain of the last disk, while diskinfo
                                        // keeps the summaries of every disk.
                                        path = filename;
                                    }
                                }
                                catch { };
                            }
                        }
                        // diskinfo starts with its own \x0006, so the \x0008 is always followed
                        // directly by \x0006 when at least one summary exists.
                        virtualmachine.Add(vmname + "\x0006" + VMXFilePath + "\x0006" + path + "\x0008" + diskinfo);
                    }
                    catch (Exception ex)
                    {
                        writetrace("Error in getVirtualmachines" + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                writetrace("Error in GetVirtualMachines_forcreate " + ex.ToString());
            }

        }

        /// <summary>
        /// Walks the same inventory as GetVirtualMachines_forcreate, but fills two Hashtables keyed
        /// by VM name: one holds the disk file chain of the last .vmdk disk and the other holds the
        /// power state as text. Hashtable.Add throws on a key that is already present, so a VM
        /// whose name is already in virtualmachine is logged and skipped, and the earlier entries
        /// stay.
        /// </summary>
        protected void GetVirtualMachines_forvmcreation(ref VimService _serviceobj, ref ServiceContent _sicobj, ref Hashtable virtualmachine, ref Hashtable virtualmachine_powerstate, object selectedDC = null, string vmName = null)
        {
            try
            {
                writetrace("Entered GetVirtualMachines_forvmcreation");
                ManagedObjectReference rootFolder = _sicobj.rootFolder;
                string[][] typeInfo = new string[][]
                   {
                                new string[] { "VirtualMachine","name","runtime.powerState" },
                     };
                ManagedObjectReference collector = _sicobj.propertyCollector;
                SelectionSpec[] selectionSpecs = null;
                selectionSpecs = buildFullTraversal();
                PropertySpec[] propspecary = BuildPropertySpecArray(typeInfo);

                PropertyFilterSpec spec = new PropertyFilterSpec();
                spec.propSet = propspecary;
                spec.objectSet = new ObjectSpec[1];
                spec.objectSet[0] = new ObjectSpec();
                spec.objectSet[0].obj = rootFolder;
                spec.objectSet[0].skip = false;
                spec.objectSet[0].selectSet = selectionSpecs;

                ObjectContent[] ocary = retrievePropertiesEx(ref _serviceobj, collector,
                   new PropertyFilterSpec[] { spec }, null);
                foreach (ObjectContent oc in ocary)
                {
                    try
                    {
                        String vmname = "";
                        // Stays poweredOff when the result has no runtime.powerState property.
                        VirtualMachinePowerState powerstate = VirtualMachinePowerState.poweredOff;
                        ManagedObjectReference mr = oc.obj;

                        VirtualMachineConfigInfo vminfo = (VirtualMachineConfigInfo)GetDynamicProperty(ref _serviceobj, ref _sicobj, mr, "config");

                        string VMXFilePath = vminfo.files.vmPathName;

                        foreach (DynamicProperty dp in oc.propSet)
                        {
                            if (dp.name.Equals("name"))
                            {
                                vmname = (String)dp.val;
                            }
                            if (dp.name.Equals("runtime.powerState"))
                            {
                                powerstate = (VirtualMachinePowerState)dp.val;
                            }
                        }
                        VirtualDevice[] devices = vminfo.hardware.device;

                        string path = "";
                        string diskinfo = "";
                        if (devices != null)
                        {
                            for (int j = 0; j < devices.Length; j++)
                            {
                                try
                                {
                                    VirtualDeviceBackingInfo bak = devices[j].backing;

                                    string filename = ((VirtualDeviceFileBackingInfo)(bak)).fileName;
                                    if (filename.ToLower().EndsWith(".vmdk"))
                                    {
                                        string summarydiskinfo = devices[j].deviceInfo.summary;
                                        diskinfo = diskinfo + "\x0006" + summarydiskinfo;
                                        VirtualDiskFlatVer2BackingInfo pbak = (VirtualDiskFlatVer2BackingInfo)bak;
                                        if (pbak != null)
                                        {
                                            do
                                            {
                                                pbak = pbak.parent;
                                                if (pbak != null)
                                                    filename = filename + "\x0006" + pbak.fileName;
                                            } while (pbak != null);
                                        }
                                        path = filename;
                                    }
                                }
                                catch { };
                            }
                        }
                        // This Add runs first, so for a name that is already present it throws
                        // before the power-state table is touched, and the two tables stay in
                        // step.
                        virtualmachine.Add(vmname, path);
                        virtualmachine_powerstate.Add(vmname, powerstate.ToString());
                    }
                    catch (Exception ex)
                    {
                        writetrace("Error in getVirtualmachines" + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                writetrace("Error GetVirtualMachines_forvmcreation" + ex.ToString());
            }
        }
        /// <summary>
        /// Produces the same string format as GetVirtualMachines_forcreate, but requests only the
        /// name and leaves out any VM whose name contains \ / : * ? &lt; &gt; or |, which are
        /// characters Windows does not allow in file names. Left-out VMs are written to the trace
        /// log with their full string.
        /// </summary>
        protected void GetVirtualMachines(ref VimService _serviceobj, ref ServiceContent _sicobj, ref List<string> virtualmachine, object selectedDC = null, string vmName = null)
        {
            try
            {

                writetrace("Entered in GetVirtualMachines ");
                ManagedObjectReference rootFolder = _sicobj.rootFolder;
                string[][] typeInfo = new string[][]
                   {
                                new string[] { "VirtualMachine","name" },
                     };
                ManagedObjectReference collector = _sicobj.propertyCollector;
                SelectionSpec[] selectionSpecs = null;

                selectionSpecs = buildFullTraversal();
                PropertySpec[] propspecary = BuildPropertySpecArray(typeInfo);

                PropertyFilterSpec spec = new PropertyFilterSpec();
                spec.propSet = propspecary;
                spec.objectSet = new ObjectSpec[1];
                spec.objectSet[0] = new ObjectSpec();
                spec.objectSet[0].obj = rootFolder;
                spec.objectSet[0].skip = false;
                spec.objectSet[0].selectSet = selectionSpecs;

                ObjectContent[] ocary = retrievePropertiesEx(ref _serviceobj, collector,
                   new PropertyFilterSpec[] { spec }, null);
                foreach (ObjectContent oc in ocary)
                {
                    try
                    {
                        string name = "";
                        ManagedObjectReference mr = oc.obj;
                        VirtualMachineConfigInfo vminfo = (VirtualMachineConfigInfo)GetDynamicProperty(ref _serviceobj, ref _sicobj, mr, "config");
                        string VMXFilePath = vminfo.files.vmPathName;

                        foreach (DynamicProperty dp in oc.propSet)
                        {
                            if (dp.name.Equals("name"))
                            {
                                name = (String)dp.val;
                            }
                        }
                        VirtualDevice[] devices = vminfo.hardware.device;
                        string path = "";
                        string diskinfo = "";
                        if (devices != null)
                        {
                            for (int j = 0; j < devices.Length; j++)
                            {
                                try
                                {
                                    VirtualDeviceBackingInfo bak = devices[j].backing;
                                    // A null label throws here and the catch skips the whole
                                    // device, its disk data included.
                                    string strdeviceinfo = devices[j].deviceInfo.label;
                                    if (strdeviceinfo.ToLower().Contains("usb controller"))
                                    {

                                        // The cast throws when a device labelled as a USB
                                        // controller is not a VirtualUSBController, and the catch
                                        // then skips the rest of that device; the video card check
                                        // below works the same way.
                                        var usbController = (VirtualUSBController)devices[j];


                                    }
                                    if (strdeviceinfo.ToLower().Contains("video card"))
                                    {
                                        var videoCard = (VirtualMachineVideoCard)devices[j];
                                    }

                                    string filename = ((VirtualDeviceFileBackingInfo)(bak)).fileName;
                                    if (filename.ToLower().EndsWith(".vmdk"))
                                    {
                                        string summarydiskinfo = devices[j].deviceInfo.summary;
                                        diskinfo = diskinfo + "\x0006" + summarydiskinfo;
                                        VirtualDiskFlatVer2BackingInfo pbak = (VirtualDiskFlatVer2BackingInfo)bak;
                                        if (pbak != null)
                                        {
                                            do
                                            {
                                                pbak = pbak.parent;
                                                if (pbak != null)
                                                    filename = filename + "\x0006" + pbak.fileName;
                                            } while (pbak != null);
                                        }
                                        path = filename;
                                    }
                                }
                                catch { };
                            }
                        }
                        // The check runs on the name only; the VMX path and disk paths are not
                        // tested.
                        if (!(new string[] { "\\", "/", ":", "*", "?", "<", ">", "|" }).Any(t => name.Contains(t)))
                        {
                            writetrace("checked and added vm " + name + "\x0006" + VMXFilePath + "\x0006" + path + "\x0008" + diskinfo);
                            virtualmachine.Add(name + "\x0006" + VMXFilePath + "\x0006" + path + "\x0008" + diskinfo);
                        }
                        else
                        {
                            writetrace("checked for special characters " + name + "\x0006" + VMXFilePath + "\x0006" + path + "\x0008" + diskinfo);
                        }

                        
                    }
                    catch (Exception ex)
                    {
                        writetrace("Error in getVirtualmachines inside for loop" + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                writetrace("Error in getvirtualmachines " + ex.ToString());
            }
        }
        /// <summary>
        /// Returns the first line of IBLocalService.txt in the directory of the running assembly,
        /// read as ASCII. The result is an empty string when the file is missing or reading fails,
        /// and null when the file is empty, because ReadLine returns null at end of stream.
        /// </summary>
        public static string get_iblocalpath()
        {
            string _retvalue = "";
            try
            {
                string curpath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (File.Exists(curpath + "\\IBLocalService.txt"))
                {
                    StreamReader sr = new StreamReader(curpath + "\\IBLocalService.txt", System.Text.Encoding.ASCII);
                    if (sr != null)
                    {
                        _retvalue = sr.ReadLine();
                        sr.Close();
                    }
                }
            }
            catch { }
            return _retvalue;
        }

        /// <summary>
        /// Reads the key "cancel_bkp" followed by vmname from the [vmbackup] section of the INI
        /// file at inipath; for vmname "web01" the key is "cancel_bkpweb01". chk_cancel becomes
        /// true only when the value is exactly "true", with case and spacing counted. A missing key
        /// yields the default "" and sets it to false, while an exception leaves it unchanged.
        /// </summary>
        public static void get_cancelstatus(string vmname, string inipath, ref bool chk_cancel)
        {
            try
            {
                StringBuilder cancelvalue = new StringBuilder(255);
                // The buffer holds up to 255 characters, and longer values are cut off, which is
                // far more than the four characters the comparison needs.
                GetPrivateProfileString("vmbackup", ("cancel_bkp" + vmname), "", cancelvalue, 255, inipath);
                if (cancelvalue.ToString() == "true")
                {
                    chk_cancel = true;
                }
                else
                {
                    chk_cancel = false;
                }
            }
            catch (Exception ex)
            {
                writetrace("Error in get_cancelstatus " + ex.ToString());
            }
            
        }
        
        
    }
}
