// Stand-in for the Vim25Api vSphere web-services proxy, which no registry serves: the data types
// that src/ uses, with only the members it calls and the class hierarchy it relies on. The
// server behind VimService is in VimService.cs. XmlElement and XmlInclude let the stand-in server
// keep VM configurations in its plain XML description.
using System.Xml.Serialization;

namespace Vim25Api
{
    public class ManagedObjectReference
    {
        [XmlAttribute] public string type;
        [XmlText] public string Value;
    }

    /// <summary>
    /// Only name and version; the real AboutInfo also has fullName, apiVersion, apiType and more.
    /// </summary>
    public class AboutInfo { public string name; public string version; }

    public class ServiceContent
    {
        public ManagedObjectReference rootFolder;
        public ManagedObjectReference propertyCollector;
        public ManagedObjectReference sessionManager;
        public AboutInfo about;
    }

    public class DynamicProperty { public string name; public object val; }
    public class ObjectContent { public ManagedObjectReference obj; public DynamicProperty[] propSet; }

    public class PropertySpec
    {
        public string type;
        public bool all;
        public bool allSpecified;
        public string[] pathSet;
    }

    public class SelectionSpec { public string name; }

    public class TraversalSpec : SelectionSpec
    {
        public string type;
        public string path;
        public bool skip;
        public bool skipSpecified;
        public SelectionSpec[] selectSet;
    }

    public class ObjectSpec
    {
        public ManagedObjectReference obj;
        public bool skip;
        public bool skipSpecified;
        public SelectionSpec[] selectSet;
    }

    public class PropertyFilterSpec { public PropertySpec[] propSet; public ObjectSpec[] objectSet; }
    public class RetrieveOptions { public int maxObjects; public bool maxObjectsSpecified; }
    public class RetrieveResult { public string token; public ObjectContent[] objects; }

    public class UpdateSet { public string version; public PropertyFilterUpdate[] filterSet; }
    public class PropertyFilterUpdate { public ManagedObjectReference filter; public ObjectUpdate[] objectSet; }
    public enum ObjectUpdateKind { modify, enter, leave }
    public class ObjectUpdate { public ObjectUpdateKind kind; public ManagedObjectReference obj; public PropertyChange[] changeSet; }
    public enum PropertyChangeOp { add, remove, assign, indirectRemove }
    public class PropertyChange { public string name; public PropertyChangeOp op; public object val; }

    public enum TaskInfoState { queued, running, success, error }
    public class MethodFault { }
    public class LocalizedMethodFault { public MethodFault fault; public string localizedMessage; }

    /// <summary>
    /// Lacks the real TaskInfo's key, task, name and progress, so a task can be identified only
    /// through the Task reference that started it.
    /// </summary>
    public class TaskInfo
    {
        public TaskInfoState state;
        public LocalizedMethodFault error;
        public ManagedObjectReference entity;
        public object result;
    }

    public class VirtualMachineSnapshotInfo { public VirtualMachineSnapshotTree[] rootSnapshotList; }

    public class VirtualMachineSnapshotTree
    {
        public ManagedObjectReference snapshot;
        public string name;
        public VirtualMachineSnapshotTree[] childSnapshotList;
    }

    public enum VirtualMachinePowerState { poweredOff, poweredOn, suspended }

    public class VirtualMachineFileInfo
    {
        public string vmPathName;
        public string snapshotDirectory;
        public string suspendDirectory;
        public string logDirectory;
    }

    public class VirtualHardware
    {
        public int numCPU;
        public int memoryMB;
        [XmlElement("device")] public VirtualDevice[] device;
    }

    public class VirtualMachineConfigInfo
    {
        public string guestId;
        public string guestFullName;
        public string firmware;
        public bool changeTrackingEnabled;
        public VirtualMachineFileInfo files;
        public VirtualHardware hardware;
    }

    /// <summary>
    /// Empty, while the real type holds bootDelay, bootOrder and other boot settings.
    /// </summary>
    public class VirtualMachineBootOptions { }

    public class Description { public string label; public string summary; }

    public class VirtualDeviceConnectInfo { public bool startConnected; public bool connected; }

    [XmlInclude(typeof(VirtualDiskFlatVer2BackingInfo)), XmlInclude(typeof(VirtualCdromIsoBackingInfo)),
     XmlInclude(typeof(VirtualEthernetCardNetworkBackingInfo)), XmlInclude(typeof(VirtualFloppyDeviceBackingInfo)),
     XmlInclude(typeof(VirtualSoundCardDeviceBackingInfo))]
    public class VirtualDeviceBackingInfo { }

    public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
    {
        public string fileName;
        public ManagedObjectReference datastore;
    }

    public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string diskMode;
        public bool thinProvisioned;
        public string changeId;
        public VirtualDiskFlatVer2BackingInfo parent;
    }

    public class VirtualCdromIsoBackingInfo : VirtualDeviceFileBackingInfo { }
    public class VirtualDeviceDeviceBackingInfo : VirtualDeviceBackingInfo { public string deviceName; }
    public class VirtualEthernetCardNetworkBackingInfo : VirtualDeviceDeviceBackingInfo { }
    public class VirtualFloppyDeviceBackingInfo : VirtualDeviceDeviceBackingInfo { }
    public class VirtualSoundCardDeviceBackingInfo : VirtualDeviceDeviceBackingInfo { }

    [XmlInclude(typeof(VirtualDisk)), XmlInclude(typeof(VirtualLsiLogicController)), XmlInclude(typeof(VirtualLsiLogicSASController)),
     XmlInclude(typeof(ParaVirtualSCSIController)), XmlInclude(typeof(VirtualIDEController)), XmlInclude(typeof(VirtualUSBController)),
     XmlInclude(typeof(VirtualPCNet32)), XmlInclude(typeof(VirtualE1000)), XmlInclude(typeof(VirtualE1000e)),
     XmlInclude(typeof(VirtualVmxnet2)), XmlInclude(typeof(VirtualVmxnet3)), XmlInclude(typeof(VirtualFloppy)),
     XmlInclude(typeof(VirtualCdrom)), XmlInclude(typeof(VirtualHdAudioCard)), XmlInclude(typeof(VirtualMachineVideoCard))]
    public class VirtualDevice
    {
        public int key;
        public Description deviceInfo;
        public VirtualDeviceBackingInfo backing;
        public VirtualDeviceConnectInfo connectable;
        public int controllerKey;
        [XmlIgnore] public bool controllerKeySpecified;
        public int unitNumber;
        [XmlIgnore] public bool unitNumberSpecified;
    }

    public class VirtualDisk : VirtualDevice { public long capacityInKB; }

    public class VirtualController : VirtualDevice
    {
        public int busNumber;
        [XmlElement("device")] public int[] device;
    }

    public enum VirtualSCSISharing { noSharing, virtualSharing, physicalSharing }
    public class VirtualSCSIController : VirtualController { public VirtualSCSISharing sharedBus; }
    public class VirtualLsiLogicController : VirtualSCSIController { }
    public class VirtualLsiLogicSASController : VirtualSCSIController { }
    public class ParaVirtualSCSIController : VirtualSCSIController { }
    public class VirtualIDEController : VirtualController { }

    public class VirtualUSBController : VirtualController
    {
        public bool autoConnectDevices;
        [XmlIgnore] public bool autoConnectDevicesSpecified;
        public bool ehciEnabled;
    }

    public class VirtualEthernetCard : VirtualDevice
    {
        public string addressType;
        public bool wakeOnLanEnabled;
        [XmlIgnore] public bool wakeOnLanEnabledSpecified;
    }

    public class VirtualPCNet32 : VirtualEthernetCard { }
    public class VirtualE1000 : VirtualEthernetCard { }
    public class VirtualE1000e : VirtualEthernetCard { }
    public class VirtualVmxnet : VirtualEthernetCard { }
    public class VirtualVmxnet2 : VirtualVmxnet { }
    public class VirtualVmxnet3 : VirtualVmxnet { }
    public class VirtualFloppy : VirtualDevice { }
    public class VirtualCdrom : VirtualDevice { }
    public class VirtualSoundCard : VirtualDevice { }
    public class VirtualHdAudioCard : VirtualSoundCard { }

    public class VirtualMachineVideoCard : VirtualDevice
    {
        public long videoRamSizeInKB;
        [XmlIgnore] public bool videoRamSizeInKBSpecified;
        public int numDisplays;
        public bool enable3DSupport;
        [XmlIgnore] public bool enable3DSupportSpecified;
        public string use3dRenderer;
        public long graphicsMemorySizeInKB;
        [XmlIgnore] public bool graphicsMemorySizeInKBSpecified;
    }

    public enum VirtualDeviceConfigSpecOperation { add, remove, edit }
    public enum VirtualDeviceConfigSpecFileOperation { create, destroy, replace }

    public class VirtualDeviceConfigSpec
    {
        public VirtualDeviceConfigSpecOperation operation;
        public bool operationSpecified;
        public VirtualDeviceConfigSpecFileOperation fileOperation;
        public bool fileOperationSpecified;
        public VirtualDevice device;
    }

    public class VirtualMachineConfigSpec
    {
        public string name;
        public string annotation;
        public string guestId;
        public string firmware;
        public long memoryMB;
        public bool memoryMBSpecified;
        public int numCPUs;
        public bool numCPUsSpecified;
        public bool changeTrackingEnabled;
        public bool changeTrackingEnabledSpecified;
        public VirtualMachineFileInfo files;
        public VirtualDeviceConfigSpec[] deviceChange;
    }

    public class DatastoreSummary
    {
        public ManagedObjectReference datastore;
        public string name;
        public long capacity;
        public long freeSpace;
        public bool accessible;
    }

    public class NetworkSummary { public string name; public bool accessible; }
    public class VirtualMachineDatastoreInfo { public DatastoreSummary datastore; }
    public class VirtualMachineNetworkInfo { public NetworkSummary network; }
    public class ConfigTarget { public VirtualMachineDatastoreInfo[] datastore; public VirtualMachineNetworkInfo[] network; }
    public class VirtualMachineConfigOption { public VirtualDevice[] defaultDevice; }

    public class DiskChangeExtent { public long start; public long length; }
    public class DiskChangeInfo { public long startOffset; public long length; public DiskChangeExtent[] changedArea; }
}
