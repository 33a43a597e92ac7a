/*
 * Builds the vSphere objects needed to create a virtual machine and looks up managed objects by
 * type and name. createVmConfigSpec drives the work: it gets the host's ConfigTarget and default
 * device list through getConfigTargetForHost and getDefaultDevices. Both of those read the compute
 * resource's environmentBrowser through GetMoRefProp. It then picks a network and a datastore,
 * builds each device spec, and calls createVirtualDisk once per vmdk entry. The VimService and
 * ServiceContent are passed by ref and shared by every call. Most helpers trace an error and
 * return null or an empty list, but createVmConfigSpec traces and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Web.Services;
using System.Collections;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Vim25Api;

namespace VmwareBackup
{
    public partial class Vmware
    {
        /// <summary>
        /// Returns true when the two names match exactly, or when searchType is one of the three
        /// group names and foundType is listed in that group's array (meTree, crTree or hcTree).
        /// Any other searchType that differs from foundType gives false. A null searchType throws
        /// inside the try, is traced, and gives false.
        /// </summary>
        public bool typeIsA(String searchType, String foundType)
        {
            try
            {
                writetrace("Entered in typeIsA");
                if (searchType.Equals(foundType))
                    return true;
                else if (searchType.Equals("ManagedEntity"))
                {
                    for (int i = 0; i < meTree.Length; i++)
                    {
                        if (meTree[i].Equals(foundType))
                            return true;
                    }
                    return false;
                }
                else if (searchType.Equals("ComputeResource"))
                {
                    for (int i = 0; i < crTree.Length; i++)
                    {
                        if (crTree[i].Equals(foundType))
                            return true;
                    }
                    return false;
                }
                else if (searchType.Equals("HistoryCollector"))
                {
                    for (int i = 0; i < hcTree.Length; i++)
                    {
                        if (hcTree[i].Equals(foundType))
                            return true;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                writetrace("Error in typeIsA" + e.ToString());
            }
            return false;
        }

        //get reference of particular object with its type eg: "HostSystem" and its name
        public ManagedObjectReference GetDecendentMoRef(ref VimService service, ref ServiceContent content, ManagedObjectReference root, String type, String name)
        {
            // Stays null, so any exception caught below makes the method return null rather than a
            // partial match.
            ManagedObjectReference ret = null;
            try
            {
                writetrace("Entered GetDecendentMoRef");
                // An empty or null name can never equal a property value, so the lookup is
                // skipped.
                if (name == null || name.Length == 0)
                {
                    writetrace("reurning name null GetDecendentMoRef");
                    return null;
                }

                // Asks only for the "name" property of objects of the given type, so each
                // ObjectContent's propSet should hold that one value at index 0.
                String[][] typeinfo = new String[][] { new String[] { type, "name" } };
                ObjectContent[] ocs = GetContentsRecursively(ref service, ref content, null, root, typeinfo, true);
                if (ocs == null || ocs.Length == 0)
                    return null;

                ManagedObjectReference retval = null;
                DynamicProperty[] pset = null;
                String pval = null;
                bool found = false;
                // The loop stops at the first object whose name equals the requested name, so when
                // several objects share a name, the first in the returned order wins.
                for (int oci = 0; oci < ocs.Length && !found; oci++)
                {
                    ObjectContent oc = ocs[oci];
                    retval = oc.obj;
                    pset = oc.propSet;
                    // The type check is skipped when type is null. Otherwise typeIsA also accepts
                    // subtypes when type is a group name such as "ManagedEntity".
                    if (type == null || (type != null && typeIsA(type, retval.type)))
                    {
                        if (pset.Length > 0)
                            pval = (string)pset[0].val;

                        found = pval != null && name.Equals(pval);
                        // Cleared so that a later object with an empty propSet cannot reuse the
                        // previous object's name.
                        pval = null;
                    }
                }
                // Without a match, retval still holds the last object visited, so it must be reset
                // to null here.
                if (!found)
                    retval = null;

                return retval;
            }
            catch (Exception e)
            {
                writetrace("Error GetDecendentMoRef " + e.ToString());
            }

            return ret;
        }

        //get collection of particular objects with its type eg: "HostSystem"

        public ArrayList GetDecendentMoRefs(ref VimService service, ref ServiceContent content, ManagedObjectReference root, String type, String[][] filter)
        {
            // An empty list, not null, is returned on error, so callers can always iterate the
            // result.
            ArrayList ret = new ArrayList();
            try
            {
                writetrace("Entered GetDecendentMoRefs ");
                String[][] typeinfo = new String[][] { new String[] { type, "name" } };
                ObjectContent[] ocs = GetContentsRecursively(ref service, ref content, null, root, typeinfo, true);
                ArrayList retval = new ArrayList();
                if (ocs == null || ocs.Length == 0)
                {
                    return retval;
                }

                // Every returned object is kept, whatever its name. The "name" property is fetched
                // but not read here.
                for (int oci = 0; oci < ocs.Length; oci++)
                {
                    ObjectContent oc = ocs[oci];
                    ManagedObjectReference mor = oc.obj;
                    retval.Add(mor);
                }
                if (filter != null)
                {
                    // The filter pairs are handed on to filterMOR, and its result is returned in
                    // place of the full list.
                    return filterMOR(ref service, ref content, retval, filter);
                }

                return retval;
            }
            catch (Exception e)
            {
                writetrace("Error GetDecendentMoRefs " + e.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Reads one property of objMor and returns its value cast to a ManagedObjectReference. It
        /// is used here to get a compute resource's environmentBrowser. A null objMor is only
        /// traced, so the lookup still runs and any failure is caught, giving null.
        /// </summary>
        public ManagedObjectReference GetMoRefProp(ref VimService service, ref ServiceContent sic, ManagedObjectReference objMor, String propName)
        {
            ManagedObjectReference ret = null;
            try
            {
                writetrace("Entered GetMoRefProp");
                if (objMor == null)
                {
                    writetrace("Need an Object Reference to get Contents from.");
                }
                if (propName == null)
                {
                    // A null propName defaults to "childEntity".
                    propName = "childEntity";
                }

                ObjectContent[] ocs = GetObjectProperties(ref service, ref sic, null, objMor, new[] { propName });

                ManagedObjectReference retval = null;
                // Only the first property of the first returned object is used. A value that is
                // not a ManagedObjectReference fails the cast and ends in the catch, giving null.
                if (ocs.Length > 0 && ocs[0].propSet.Length > 0)
                {
                    retval = (ManagedObjectReference)ocs[0].propSet[0].val;
                }

                else
                {
                    writetrace("Did not find first " + propName + " in " + objMor.type);
                }

                return retval;
            }
            catch (Exception e)
            {
                writetrace("Error in GetMoRefProp " + e.ToString());
            }
            return ret;

        }

        /// <summary>
        /// Returns null both when the query yields nothing and when any step throws, because the
        /// exception thrown for a null result is caught by the method's own handler.
        /// </summary>
        public ConfigTarget getConfigTargetForHost(ref VimService service, ref ServiceContent sic, ManagedObjectReference computeResMor, ManagedObjectReference hostMor)
        {
            ConfigTarget ret = null;
            try
            {
                writetrace("Entered getConfigTargetForHost");
                ManagedObjectReference environmentBrowser = GetMoRefProp(ref service, ref sic, computeResMor, "environmentBrowser");
                // QueryConfigTarget runs against the compute resource's environment browser for
                // the given host. Its datastore and network lists are what createVmConfigSpec
                // picks from.
                ConfigTarget configTarget = service.QueryConfigTarget(environmentBrowser, hostMor);
                if (configTarget == null)
                {
                    throw new Exception("No ConfigTarget found in ComputeResource");
                }

                return configTarget;
            }
            catch (Exception e)
            {
                writetrace("Error getConfigTargetForHost" + e.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Returns the default device list of the configuration option for hostMor. Returns null
        /// when no option or device list is found, or on error.
        /// </summary>
        public VirtualDevice[] getDefaultDevices(ref VimService service, ref ServiceContent content, ManagedObjectReference computeResMor, ManagedObjectReference hostMor)
        {
            VirtualDevice[] ret = null;
            try
            {
                writetrace("Entered getDefaultDevices");

                ManagedObjectReference envBrowser = GetMoRefProp(ref service, ref content, computeResMor, "environmentBrowser");
                // No config option key is passed, so the environment browser's default option is
                // returned.
                VirtualMachineConfigOption cfgOpt = service.QueryConfigOption(envBrowser, null, hostMor);

                if (cfgOpt == null)
                {
                    writetrace("No VirtualHardwareInfo found in ComputeResource");
                }

                else
                {
                    // createVmConfigSpec only searches this array for an IDE controller.
                    ret = cfgOpt.defaultDevice;
                    if (ret == null)
                    {
                        writetrace("No Datastore found in ComputeResource");
                    }

                }
            }
            catch (Exception e)
            {
                writetrace("Error in getDefaultDevices" + e.ToString());
            }
            return ret;
        }

        // Record the volume name of the datastore

        private String getVolumeName(String volName)
        {
            String volumeName = null;
            if (volName != null && volName.Length > 0)
            {
                // Example: "ds1" becomes "[ds1]", the bracketed datastore prefix used in vSphere
                // file paths. A null or empty name gives "[Local]".
                volumeName = "[" + volName + "]";
            }

            else
            {
                volumeName = "[Local]";
            }
            return volumeName;
        }

        // Create the virtual disk spec

        public VirtualDeviceConfigSpec createVirtualDisk(String volName, int diskCtlrKey, ManagedObjectReference datastoreRef, long diskSizeMB, String vmdkname, int number)
        {
            VirtualDeviceConfigSpec ret = new VirtualDeviceConfigSpec();
            try
            {
                writetrace("Entered createVirtualDisk");
                String volumeName = getVolumeName(volName);
                // fileOperation create makes the server create a new disk file, and operation add
                // attaches the device to the VM.
                ret.fileOperation = VirtualDeviceConfigSpecFileOperation.create;
                ret.fileOperationSpecified = true;
                ret.operation = VirtualDeviceConfigSpecOperation.add;
                ret.operationSpecified = true;
                VirtualDisk virtualDisk = new VirtualDisk();

                VirtualDiskFlatVer2BackingInfo diskFileBacking = new VirtualDiskFlatVer2BackingInfo();

                // Example: volName "ds1" and vmdkname "vm2/vm2_1.vmdk" give "[ds1]
                // vm2/vm2_1.vmdk".
                diskFileBacking.fileName = volumeName + " " + vmdkname;
                diskFileBacking.diskMode = "persistent";
                diskFileBacking.thinProvisioned = true;

                // number is the unit number; the device key is 2000 + number, clear of the keys
                // of the other devices in the spec, so each disk on one controller needs a distinct
                // number.
                virtualDisk.key = 2000 + number;
                // diskCtlrKey ties the disk to the controller whose device key has that value.
                // createVmConfigSpec passes 1, the key of its SCSI controller.
                virtualDisk.controllerKey = diskCtlrKey;
                virtualDisk.unitNumber = number;
                virtualDisk.backing = diskFileBacking;
                // The diskSizeMB value is stored as given in capacityInKB, without conversion.
                virtualDisk.capacityInKB = diskSizeMB;
                virtualDisk.controllerKeySpecified = true;
                virtualDisk.unitNumberSpecified = true;

                ret.device = virtualDisk;

            }
            catch (Exception e)
            {
                // On error, the partly filled spec built so far is returned, not null.
                writetrace("Entered createVirtualDisk" + e.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Builds an add-and-create disk spec with a fixed file name under the given volume, device
        /// key 1 and unit number 1. There is no try block, so exceptions reach the caller.
        /// </summary>
        public VirtualDeviceConfigSpec createVirtualDisk_1(String volName, int diskCtlrKey, ManagedObjectReference datastoreRef, int diskSizeMB)
        {
            String volumeName = getVolumeName(volName);
            VirtualDeviceConfigSpec ret = new VirtualDeviceConfigSpec();
            ret.fileOperation = VirtualDeviceConfigSpecFileOperation.create;
            ret.fileOperationSpecified = true;
            ret.operation = VirtualDeviceConfigSpecOperation.add;
            ret.operationSpecified = true;
            VirtualDisk virtualDisk = new VirtualDisk();

            VirtualDiskFlatVer2BackingInfo diskFileBacking = new VirtualDiskFlatVer2BackingInfo();

            diskFileBacking.fileName = volumeName + " testvm3333_3/testvm3333_3111.vmdk";
            diskFileBacking.diskMode = "persistent";

            virtualDisk.key = 1;
            virtualDisk.controllerKey = diskCtlrKey;
            virtualDisk.unitNumber = 1;
            virtualDisk.backing = diskFileBacking;
            virtualDisk.capacityInKB = diskSizeMB;
            virtualDisk.controllerKeySpecified = true;
            virtualDisk.unitNumberSpecified = true;

            ret.device = virtualDisk;

            return ret;
        }

        /// <summary>
        /// This builds the spec for a new VM on hostMor. It picks a datastore and a network from
        /// the host's ConfigTarget, then adds the SCSI controller, one disk per vmdk entry, a
        /// floppy, one or two NICs, USB, video, and, depending on version and IDE presence, audio
        /// and CD-ROM. An error reaches the caller.
        /// </summary>
        public VirtualMachineConfigSpec createVmConfigSpec(ref VimService service, ref ServiceContent sic, String vmName, String datastoreName, long diskSizeMB, ManagedObjectReference computeResMor, ManagedObjectReference hostMor, string[] vmdk, string scscicontroller = "", int numcpu = 1, string adapterType = "virtuale1000", string network_adapter1 = "", string firmware = "", int videonumdisplay = 0, long videoramsize = 0, long videographicsmemory = 0, bool bvideoramsizespecified = false, bool bvideo3dsupport = false, string svideo3drender = "", bool bvideo3graphicsmemory = false)
        {
            VirtualMachineConfigSpec vmConfigSpec = new VirtualMachineConfigSpec();

            try
            {
                writetrace(" Entered createVmConfigSpec");
                // Iterate through the ComputeResource.datastore and ComputeResource.network
                // and pick the first pair that matches.
                // Note: Using the default DC by not specifying it.

                ConfigTarget configTarget = getConfigTargetForHost(ref service, ref sic, computeResMor, hostMor);
                // If either lookup returned null, the first member access on it below throws, and
                // the catch block traces and rethrows the exception.
                VirtualDevice[] defaultDevs = getDefaultDevices(ref service, ref sic, computeResMor, hostMor);
                // Example: a version of "6.7.0" gives the prefix "6.7". The prefix is compared
                // later to decide whether the audio card is added.
                String vcversion = sic.about.version;
                String vcversionprefix = "";
                // vcversionprefix stays empty for version strings shorter than three characters,
                // which leaves the audio card out. A null version throws and ends the build in the
                // catch block.
                if (vcversion.Length >= 3)
                {
                    vcversionprefix = vcversion.Substring(0, 3);
                }
                String networkName = null;
                // The first accessible network is used. If none is accessible, networkName stays
                // null, and the NIC, USB, audio and video specs below are left without an
                // operation or a device, and are not sent.
                if (configTarget.network != null)
                {
                    for (int ni = 0; ni < configTarget.network.Length; ni++)
                    {
                        NetworkSummary netSummary = configTarget.network[ni].network;
                        if (netSummary.accessible)
                        {
                            networkName = netSummary.name;
                            break;

                        }
                    }
                }
                ManagedObjectReference datastoreRef = null;
                // When a name is given, only that datastore is considered. If it is found but
                // inaccessible, or not found at all, datastoreRef stays null but datastoreName
                // keeps the caller's value. Disk and CD file paths are still built with that name.
                // A null datastore list in the ConfigTarget throws.
                if (datastoreName != null)
                {
                    bool specifiedDatastoreFound = false;
                    for (int di = 0; di < configTarget.datastore.Length; di++)
                    {
                        DatastoreSummary dsSummary = configTarget.datastore[di].datastore;
                        if (dsSummary.name.Equals(datastoreName))
                        {
                            writetrace("Specified Datastore " + datastoreName);
                            specifiedDatastoreFound = true;
                            if (dsSummary.accessible)
                            {
                                datastoreName = dsSummary.name;
                                datastoreRef = dsSummary.datastore;
                                break;
                            }

                            else
                            {
                                writetrace("Specified Datastore is not accessible");
                            }
                            break;
                        }
                    }
                    if (!specifiedDatastoreFound)
                    {
                        writetrace("Specified Datastore is not Found");
                    }

                }

                else
                {
                    // With no name given, the first accessible datastore supplies both the name
                    // and the reference. If none is accessible, datastoreName stays null and every
                    // path uses "[Local]".
                    bool anyDatastoreFound = false;
                    for (int di = 0; di < configTarget.datastore.Length; di++)
                    {
                        DatastoreSummary dsSummary = configTarget.datastore[di].datastore;
                        if (dsSummary.accessible)
                        {
                            datastoreName = dsSummary.name;
                            datastoreRef = dsSummary.datastore;
                            anyDatastoreFound = true;
                            break;
                        }
                    }
                    if (!anyDatastoreFound)
                    {
                        writetrace("No Datastore found on host");

                    }
                }

                // Record the volume name of the datastore
                String volumeName = getVolumeName(datastoreName);

                // vmPathName holds only the bracketed volume, for example "[ds1]", so the server
                // chooses the VM's folder on that datastore.
                VirtualMachineFileInfo files = new VirtualMachineFileInfo();
                files.vmPathName = volumeName;

                // The VMware Virtual Center spec need a way to relate types
                // of devices together. So you could have a collection
                // of HW that all is supposed to goes to the specifiedSCSI controller,
                // So you supply an arbitrary int key to represent this relationship,
                // virtual SCSI controller uses key 1
                vmConfigSpec.files = files;

                // Every disk spec below uses this value as its controllerKey, so it must stay
                // equal to the SCSI controller's device key.
                int virtualSCSIcontrollerkey = 1;

                VirtualDeviceConfigSpec scsiControllerSpec = new VirtualDeviceConfigSpec();
                scsiControllerSpec.operation = VirtualDeviceConfigSpecOperation.add;
                scsiControllerSpec.operationSpecified = true;
                String scsicontroller_value = "";
                // A null scscicontroller throws here, and the build is ended and rethrown by the
                // catch.
                if (scscicontroller.Length > 0)
                {
                    scsicontroller_value = scscicontroller;
                }

                // The checks are case-insensitive and run in order: "ParaVirtual" gives the
                // paravirtual controller, "LSI Logic SAS" gives the SAS controller, and an empty
                // value or anything else gives the LSI Logic parallel controller. All three use
                // bus 0 and key 1.
                if (scsicontroller_value.ToLower().Contains("para"))
                {
                    writetrace("adding Para scsci controller");
                    ParaVirtualSCSIController scsiController = new ParaVirtualSCSIController();
                    scsiController.busNumber = 0;

                    scsiControllerSpec.device = scsiController;
                    scsiController.sharedBus = VirtualSCSISharing.noSharing;
                    scsiController.key = virtualSCSIcontrollerkey;
                }
                else if (scsicontroller_value.ToLower().Contains("sas"))
                {
                    writetrace("adding sas scsci controller");
                    VirtualLsiLogicSASController scsiController = new VirtualLsiLogicSASController();
                    scsiController.busNumber = 0;

                    scsiControllerSpec.device = scsiController;
                    scsiController.key = virtualSCSIcontrollerkey;
                    scsiController.sharedBus = VirtualSCSISharing.noSharing;
                }
                else
                {
                    writetrace("adding lsi parallel scsci controller");
                    VirtualLsiLogicController scsiController = new VirtualLsiLogicController();
                    scsiController.busNumber = 0;
                    scsiController.key = virtualSCSIcontrollerkey;
                    scsiController.sharedBus = VirtualSCSISharing.noSharing;
                    scsiControllerSpec.device = scsiController;
                }

                // For a floppy disk spec for a datastore volume (not on the local host)

                // Need to get the VirtualIDEController, so go grab it.
                VirtualDevice ideController = null;
                // The match is on the exact runtime class name, so a device of a derived class
                // with a different name is not taken. The first match wins.
                for (int di = 0; di < defaultDevs.Length; di++)
                {
                    if (defaultDevs[di].GetType().Name.Equals("VirtualIDEController"))
                    {
                        ideController = defaultDevs[di];
                        break;
                    }
                }

                writetrace("Adding floppy  for vm " + vmName);
                VirtualDeviceConfigSpec floppySpec = new VirtualDeviceConfigSpec();
                floppySpec.operation = VirtualDeviceConfigSpecOperation.add;
                floppySpec.operationSpecified = true;
                VirtualFloppy floppy = new VirtualFloppy();
                VirtualFloppyDeviceBackingInfo flpBacking = new VirtualFloppyDeviceBackingInfo();
                // The floppy gets key 3 and no controller key. Its backing names a host device
                // path.
                flpBacking.deviceName = "/dev/fd0";
                floppy.backing = flpBacking;
                floppy.key = 3;
                floppySpec.device = floppy;

                // For attaching a cd-rom device to the VirtualIDEController
                // generally for install via CD-ROM or leaving a CD-ROM attached
                VirtualDeviceConfigSpec cdSpec = null;
                if (ideController != null)
                {
                    writetrace("Adding CD  for vm " + vmName);
                    cdSpec = new VirtualDeviceConfigSpec();
                    cdSpec.operation = VirtualDeviceConfigSpecOperation.add;
                    cdSpec.operationSpecified = true;
                    VirtualCdrom cdrom = new VirtualCdrom();
                    VirtualCdromIsoBackingInfo cdDeviceBacking = new VirtualCdromIsoBackingInfo();
                    // The ISO path is the bracketed volume followed directly by "os.iso", for
                    // example "[ds1]os.iso". The datastore reference may be null when no datastore
                    // was matched.
                    cdDeviceBacking.datastore = datastoreRef;

                    cdDeviceBacking.fileName = volumeName + "os.iso";
                    cdrom.backing = cdDeviceBacking;
                    cdrom.key = 20;

                    // The CD-ROM sits on unit 0 of the IDE controller found in the default
                    // devices. Its key 20 stays clear of the other fixed keys in this spec.
                    cdrom.controllerKey = ideController.key;
                    cdrom.controllerKeySpecified = true;
                    cdrom.unitNumberSpecified = true;
                    cdrom.unitNumber = 0;

                    cdSpec.device = cdrom;
                }

                // A disk is created for each vmdk entry

                VirtualDeviceConfigSpec diskSpec = null;

                // Collects every device spec, disks first. The whole list becomes deviceChange at
                // the end.
                List<VirtualDeviceConfigSpec> datadisklist = new List<VirtualDeviceConfigSpec>();
                for (int d = 0; d < vmdk.Length; d++)
                {
                    writetrace("Adding Disk  for vm " + vmName);
                    // A size of 1024 is used when the entry carries no size part.
                    long diskkbytes = 1024;
                    String vmdk_newpath = vmdk[d];
                    String[] vmdkparts = vmdk[d].Split('\u0006');
                    if (vmdkparts.Length > 1)
                    {
                        writetrace("Adding disk split");
                        writetrace("Adding disk newpath[0]" + vmdkparts[0]);
                        diskkbytes = Convert.ToInt64(vmdkparts[1]);
                        writetrace("Adding disk kbbytes" + diskkbytes.ToString());
                        vmdk_newpath = vmdkparts[0];
                        writetrace("Adding disk vmdk_newpath" + vmdk_newpath);
                    }
                    String newvmdk = "";
                    // The folder part is replaced by the VM name. Example: "[ds1] old/old_1.vmdk"
                    // with vmName "new" gives "new/old_1.vmdk". When there is no slash, or the
                    // slash is the first character, the path is used unchanged.
                    int i1 = vmdk_newpath.LastIndexOf('/');
                    if (i1 > 0)
                    {
                        newvmdk = vmName + vmdk_newpath.Substring(i1);
                        writetrace("Adding newvmdk" + newvmdk);
                    }
                    else
                    {
                        newvmdk = vmdk_newpath;
                        writetrace("Adding newvmdk" + newvmdk);
                    }

                    // The size taken from this entry replaces the diskSizeMB argument, so each
                    // disk gets the size from its own entry.
                    diskSizeMB = diskkbytes;
                    // Unit 7 is skipped because the SCSI controller itself occupies it. d = 0..6
                    // map to units 0..6, d = 7 maps to 8, and d = 8 maps to 9.
                    int diskNumber = d >= 7 ? d + 1 : d;
                    // The disk's device key becomes 2000 plus the unit number, for example 2000 to
                    // 2006, then 2008.
                    diskSpec = createVirtualDisk(datastoreName, virtualSCSIcontrollerkey, datastoreRef, diskSizeMB, newvmdk, diskNumber);
                    datadisklist.Add(diskSpec);
                }

                // A network device spec is always created
                VirtualDeviceConfigSpec network_adapter1Spec = new VirtualDeviceConfigSpec();
                // Without a network, this spec keeps no operation and no device. The filter at the
                // end then drops it.
                if (networkName != null)
                {
                    writetrace("Adding network_adapter 1 card for vm " + vmName);
                    network_adapter1Spec.operation = VirtualDeviceConfigSpecOperation.add;
                    network_adapter1Spec.operationSpecified = true;
                    VirtualEthernetCard nic1 = new VirtualPCNet32();
                    // The adapter name is lowercased first, so "VirtualVmxnet3" matches. A name
                    // not listed gives an E1000 card, and a null adapterType throws.
                    switch (adapterType.ToLower())
                    {
                        case "virtualvmxnet":
                            nic1 = new VirtualVmxnet();
                            break;
                        case "virtualvmxnet2":
                            nic1 = new VirtualVmxnet2();
                            break;
                        case "virtualvmxnet3":
                            nic1 = new VirtualVmxnet3();
                            break;
                        case "virtualpcnet32":
                            nic1 = new VirtualPCNet32();
                            break;
                        case "virtuale1000":
                            nic1 = new VirtualE1000();
                            break;
                        case "virtuale1000e":
                            nic1 = new VirtualE1000e();
                            break;
                        default:
                            nic1 = new VirtualE1000();
                            break;
                    }
                    VirtualEthernetCardNetworkBackingInfo nicBacking = new VirtualEthernetCardNetworkBackingInfo();
                    nicBacking.deviceName = networkName;

                    nic1.wakeOnLanEnabled = true;
                    nic1.wakeOnLanEnabledSpecified = true;
                    VirtualDeviceConnectInfo connectInfo = new VirtualDeviceConnectInfo();
                    connectInfo.connected = true;
                    connectInfo.startConnected = true;
                    // An address type of "generated" lets the server assign the MAC address
                    // instead of taking one from the spec.
                    nic1.addressType = "generated";
                    nic1.backing = nicBacking;
                    // Key 4 is kept apart from the second card's key 5 and from the controller,
                    // floppy and disk keys.
                    nic1.key = 4;
                    nic1.connectable = connectInfo;
                    network_adapter1Spec.device = nic1;

                }

                // Add network_adapter 2 spec
                VirtualDeviceConfigSpec network_adapter2Spec = new VirtualDeviceConfigSpec();
                // A second card is built only when network_adapter1 is longer than one character
                // and a network was found. Its value picks the card type the same way as
                // adapterType, and it uses the same network as the first card. A null value throws.
                if (network_adapter1.Length > 1 && networkName != null)
                {
                    writetrace("Adding network_adapter 2 card for vm " + vmName);
                    network_adapter2Spec.operation = VirtualDeviceConfigSpecOperation.add;
                    network_adapter2Spec.operationSpecified = true;
                    VirtualEthernetCard nic2 = new VirtualPCNet32();
                    switch (network_adapter1.ToLower())
                    {
                        case "virtualvmxnet":
                            nic2 = new VirtualVmxnet();
                            break;
                        case "virtualvmxnet2":
                            nic2 = new VirtualVmxnet2();
                            break;
                        case "virtualvmxnet3":
                            nic2 = new VirtualVmxnet3();
                            break;
                        case "virtualpcnet32":
                            nic2 = new VirtualPCNet32();
                            break;
                        case "virtuale1000":
                            nic2 = new VirtualE1000();
                            break;
                        case "virtuale1000e":
                            nic2 = new VirtualE1000e();
                            break;

                        default:
                            nic2 = new VirtualE1000();
                            break;
                    }
                    VirtualEthernetCardNetworkBackingInfo nicBacking = new VirtualEthernetCardNetworkBackingInfo();
                    nicBacking.deviceName = networkName;

                    nic2.wakeOnLanEnabled = true;
                    nic2.wakeOnLanEnabledSpecified = true;
                    VirtualDeviceConnectInfo connectInfo = new VirtualDeviceConnectInfo();
                    connectInfo.connected = true;
                    connectInfo.startConnected = true;
                    nic2.addressType = "generated";
                    nic2.backing = nicBacking;
                    nic2.key = 5;
                    nic2.connectable = connectInfo;
                    network_adapter2Spec.device = nic2;
                }

                // Add usb spec
                VirtualDeviceConfigSpec ehcispec = new VirtualDeviceConfigSpec();
                if (networkName != null)
                {
                    writetrace("Adding usb card for vm " + vmName);
                    ehcispec.operation = VirtualDeviceConfigSpecOperation.add;
                    ehcispec.operationSpecified = true;
                    VirtualUSBController ehci = new VirtualUSBController();
                    ehci.ehciEnabled = true;
                    ehci.autoConnectDevices = true;
                    ehci.autoConnectDevicesSpecified = true;
                    VirtualDeviceConnectInfo connectInfo = new VirtualDeviceConnectInfo();
                    connectInfo.connected = true;
                    connectInfo.startConnected = true;
                    ehci.connectable = connectInfo;
                    ehci.key = 6;
                    // The USB controller gets a one-element device list whose only entry is 0.
                    ehci.device = new int[1];

                    ehcispec.device = ehci;
                }

                // Add audio spec
                VirtualDeviceConfigSpec audioSpec = new VirtualDeviceConfigSpec();
                if (networkName != null)
                {
                    writetrace("Adding audio card for vm " + vmName);
                    audioSpec.operation = VirtualDeviceConfigSpecOperation.add;
                    audioSpec.operationSpecified = true;

                    VirtualHdAudioCard audioCard = new VirtualHdAudioCard();

                    // The audio card uses key 50. Its backing device name is set from the chosen
                    // network's name.
                    audioCard.key = 50;
                    audioCard.controllerKeySpecified = true;
                    VirtualSoundCardDeviceBackingInfo backingInfo1 = new VirtualSoundCardDeviceBackingInfo();
                    backingInfo1.deviceName = networkName;

                    audioCard.backing = backingInfo1;

                    audioSpec.device = audioCard;
                }

                // add video card
                VirtualDeviceConfigSpec videoSpec = new VirtualDeviceConfigSpec();
                if (networkName != null)
                {
                    writetrace("Adding Video card for vm " + vmName);
                    videoSpec.operation = VirtualDeviceConfigSpecOperation.add;
                    videoSpec.operationSpecified = true;

                    VirtualMachineVideoCard videoCard = new VirtualMachineVideoCard();
                    // Defaults: 4096 KB of video RAM and one display when the arguments are not
                    // positive or not greater than one.
                    if (videoramsize > 0)
                    {
                        videoCard.videoRamSizeInKB = videoramsize;
                    }
                    else
                    {
                        videoCard.videoRamSizeInKB = 4096;
                    }
                    if (videonumdisplay > 1)
                    {
                        videoCard.numDisplays = videonumdisplay;
                    }
                    else
                    {
                        videoCard.numDisplays = 1;
                    }
                    // The graphics memory size is set only when positive, but whether it is marked
                    // as specified depends on bvideo3graphicsmemory alone.
                    if (videographicsmemory > 0)
                    {
                        videoCard.graphicsMemorySizeInKB = videographicsmemory;
                    }

                    videoCard.graphicsMemorySizeInKBSpecified = bvideo3graphicsmemory;
                    videoCard.enable3DSupport = bvideo3dsupport;
                    videoCard.enable3DSupportSpecified = true;
                    videoCard.use3dRenderer = svideo3drender;
                    videoSpec.device = videoCard;
                }

                // Add devices to the VM

                datadisklist.Add(scsiControllerSpec);
                // Order in deviceChange: disks, SCSI controller, floppy, first and second NIC,
                // USB, video, then audio and CD-ROM when they are added.
                datadisklist.Add(floppySpec);
                datadisklist.Add(network_adapter1Spec);
                datadisklist.Add(network_adapter2Spec);
                datadisklist.Add(ehcispec);
                datadisklist.Add(videoSpec);


                // Only these exact prefixes add audio. For example, "7.0.3" gives "7.0" and adds
                // it, while "6.0.0" gives "6.0" and leaves it out.
                if (vcversionprefix == "6.5" || vcversionprefix == "6.7" || vcversionprefix == "7.0" || vcversionprefix == "8.0")
                {
                    writetrace("Adding hdaudio card ");
                    datadisklist.Add(audioSpec);
                }

                // cdSpec is non-null only when an IDE controller was found, so this check keeps a
                // null entry out of the list.
                if (ideController != null)
                {
                    datadisklist.Add(cdSpec);

                }

                // Specs left without a device are dropped here. These are the NIC, USB, audio and
                // video specs when no network was found, and the second NIC when it was not
                // requested. Disks, the controller and the floppy always have a device.
                vmConfigSpec.deviceChange = datadisklist.Where(spec => spec.device != null).ToArray();
            }
            catch (Exception e)
            {
                writetrace("Error in CreateVmconfigSpec " + e.ToString());
                // The bare rethrow keeps the original stack trace after tracing, so callers see
                // the failure instead of a partial spec.
                throw;
            }
            return vmConfigSpec;
        }


    }
}
