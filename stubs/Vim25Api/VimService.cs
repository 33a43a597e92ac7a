// Stand-in for the vSphere web service (see ServerState.cs): the calls that src/ makes, answered
// from the server folder. Tasks finish at once and live as long as this VimService object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Vim25Api
{
    public class VimService
    {
        public int Timeout;
        public string Url;
        /// <summary>
        /// Never read: the session is this object's loggedIn flag, while the real service keeps it
        /// in a session cookie, so a second VimService given the same container is not logged in
        /// here.
        /// </summary>
        public CookieContainer CookieContainer;
        bool loggedIn;
        int lastId;
        readonly Dictionary<string, TaskInfo> tasks = new Dictionary<string, TaskInfo>();
        readonly Dictionary<string, PropertyFilterSpec> filters = new Dictionary<string, PropertyFilterSpec>();

        ServerState Server()
        {
            var s = new ServerState(Url);
            if (!loggedIn)
                throw ServerState.Fault("The session is not authenticated.");
            return s;
        }

        static ManagedObjectReference Mor(string type, string value) => ServerState.Mor(type, value);

        public ServiceContent RetrieveServiceContent(ManagedObjectReference serviceInstance)
        {
            var s = new ServerState(Url);
            return new ServiceContent
            {
                rootFolder = Mor("Folder", "group-d1"),
                propertyCollector = Mor("PropertyCollector", "propertyCollector"),
                sessionManager = Mor("SessionManager", "SessionManager"),
                about = new AboutInfo { name = s.d.product, version = s.d.version },
            };
        }

        /// <summary>
        /// Returns nothing where the real call returns a UserSession, and ignores the locale; user
        /// and password are compared with server.xml as plain strings.
        /// </summary>
        public void Login(ManagedObjectReference sessionManager, string userName, string password, string locale)
        {
            var s = new ServerState(Url);
            if (userName != s.d.user || password != s.d.password)
                throw ServerState.Fault("Cannot complete login due to an incorrect user name or password.");
            loggedIn = true;
        }

        public void Logout(ManagedObjectReference sessionManager)
        {
            Server();
            loggedIn = false;
        }

        // ---- the inventory: each managed object's properties, by its reference ----

        static int[] Index(ManagedObjectReference mor) =>
            Regex.Matches(mor.Value ?? "", @"\d+").Cast<Match>().Select(m => int.Parse(m.Value)).ToArray();

        static object Array(IEnumerable<ManagedObjectReference> mors)
        {
            var a = mors.ToArray();
            return a.Length == 0 ? null : a;
        }

        static IEnumerable<ManagedObjectReference> VmMors(IEnumerable<VmDescription> vms) => vms.Select(v => Mor("VirtualMachine", v.id));

        static IEnumerable<string> DatastoreNames(VirtualMachineConfigInfo config) =>
            new[] { config?.files?.vmPathName }.Concat(ServerState.Disks(config).Select(d => (d.backing as VirtualDeviceFileBackingInfo)?.fileName))
                .Select(p => Regex.Match(p ?? "", @"^\[([^\]]+)\]")).Where(m => m.Success).Select(m => m.Groups[1].Value).Distinct();

        VirtualMachineSnapshotTree Tree(SnapshotDescription s) => new VirtualMachineSnapshotTree
        {
            snapshot = Mor("VirtualMachineSnapshot", s.id),
            name = s.name,
            childSnapshotList = s.children.Count == 0 ? null : s.children.Select(Tree).ToArray(),
        };

        /// <summary>The value of one property path of an object, or null when it is unset.</summary>
        object Get(ServerState s, ManagedObjectReference mor, string path)
        {
            int[] ix = Index(mor);
            DatacenterDescription dc = ix.Length > 0 && ix[0] <= s.d.datacenters.Count ? s.d.datacenters[ix[0] - 1] : null;
            HostDescription host = dc != null && ix.Length > 1 && ix[1] <= dc.hosts.Count ? dc.hosts[ix[1] - 1] : null;
            switch (mor.type + "." + path)
            {
                case "Folder.childEntity":
                    if (mor.Value == "group-d1")
                        return Array(s.d.datacenters.Select((x, i) => Mor("Datacenter", "datacenter-" + (i + 1))));
                    if (dc == null)
                        return null;
                    if (mor.Value.StartsWith("group-v"))
                        return Array(VmMors(dc.hosts.SelectMany(h => h.vms)));
                    return mor.Value.StartsWith("group-h") ? Array(dc.hosts.Select((h, j) => Mor("ComputeResource", "domain-s" + ix[0] + "-" + (j + 1)))) : null;
                case "Datacenter.name": return dc?.name;
                case "Datacenter.vmFolder": return Mor("Folder", "group-v" + ix[0]);
                case "Datacenter.hostFolder": return Mor("Folder", "group-h" + ix[0]);
                case "Datacenter.networkFolder": return Mor("Folder", "group-n" + ix[0]);
                case "ComputeResource.name":
                case "HostSystem.name":
                    return host?.name;
                case "ComputeResource.host": return new[] { Mor("HostSystem", "host-" + ix[0] + "-" + ix[1]) };
                case "ComputeResource.resourcePool": return Mor("ResourcePool", "resgroup-" + ix[0] + "-" + ix[1]);
                case "ComputeResource.environmentBrowser": return Mor("EnvironmentBrowser", "envbrowser-" + ix[0] + "-" + ix[1]);
                case "HostSystem.vm":
                case "ResourcePool.vm":
                    return host == null ? null : Array(VmMors(host.vms));
                case "Datastore.summary":
                    var ds = s.d.datacenters.SelectMany(x => x.hosts).SelectMany(h => h.datastores).FirstOrDefault(x => "datastore-" + x.name == mor.Value);
                    return ds == null ? null : s.Summary(ds);
                case "Task.info":
                case "Task.info.state":
                case "Task.info.error":
                    TaskInfo t;
                    if (!tasks.TryGetValue(mor.Value, out t))
                        return null;
                    return path == "info" ? t : path == "info.state" ? (object)t.state : t.error;
                case "VirtualMachineSnapshot.config":
                    return ServerState.Flatten(s.Vms().SelectMany(v => v.vm.snapshots)).FirstOrDefault(x => x.id == mor.Value)?.config;
            }
            var vm = mor.type == "VirtualMachine" ? s.Vms().Select(v => v.vm).FirstOrDefault(v => v.id == mor.Value) : null;
            switch (vm == null ? null : path)
            {
                case "name": return vm.name;
                case "config": return vm.config;
                case "runtime.powerState": return vm.power;
                case "datastore": return Array(DatastoreNames(vm.config).Select(n => Mor("Datastore", "datastore-" + n)));
                case "snapshot":
                    return vm.snapshots.Count == 0 ? null : new VirtualMachineSnapshotInfo { rootSnapshotList = vm.snapshots.Select(Tree).ToArray() };
            }
            return null;
        }

        static bool IsA(string type, string wanted) =>
            type == wanted || (wanted == "ComputeResource" && type == "ClusterComputeResource");

        static string Key(ManagedObjectReference mor) => mor.type + ":" + mor.Value;

        /// <summary>The property collector: walks each object spec by its traversal specs and collects the objects whose type a property spec asks for.</summary>
        ObjectContent[] Collect(ServerState s, PropertyFilterSpec[] specs)
        {
            var found = new List<ObjectContent>();
            var seen = new HashSet<string>();
            foreach (var spec in specs ?? new PropertyFilterSpec[0])
            {
                var named = new Dictionary<string, TraversalSpec>();
                Action<SelectionSpec[]> gather = null;
                gather = set =>
                {
                    foreach (var ts in (set ?? new SelectionSpec[0]).OfType<TraversalSpec>())
                        if (ts.name != null && !named.ContainsKey(ts.name))
                        {
                            named[ts.name] = ts;
                            gather(ts.selectSet);
                        }
                };
                foreach (var os in spec.objectSet ?? new ObjectSpec[0])
                    gather(os.selectSet);
                Action<ManagedObjectReference, bool, SelectionSpec[]> walk = null;
                walk = (obj, skip, set) =>
                {
                    if (obj == null)
                        return;
                    var props = (spec.propSet ?? new PropertySpec[0]).Where(p => IsA(obj.type, p.type)).ToArray();
                    if (!skip && props.Length > 0 && seen.Add(Key(obj)))
                    {
                        var values = props.SelectMany(p => p.pathSet ?? new string[0]).Distinct()
                            .Select(p => new DynamicProperty { name = p, val = Get(s, obj, p) }).Where(p => p.val != null).ToArray();
                        found.Add(new ObjectContent { obj = obj, propSet = values.Length == 0 ? null : values });
                    }
                    foreach (var sel in set ?? new SelectionSpec[0])
                    {
                        TraversalSpec ts = sel as TraversalSpec;
                        if (ts == null && (sel?.name == null || !named.TryGetValue(sel.name, out ts)))
                            continue;
                        if (!IsA(obj.type, ts.type))
                            continue;
                        object next = Get(s, obj, ts.path);
                        foreach (var child in next as ManagedObjectReference[] ?? new[] { next as ManagedObjectReference })
                            walk(child, ts.skip, ts.selectSet);
                    }
                };
                foreach (var os in spec.objectSet ?? new ObjectSpec[0])
                    walk(os.obj, os.skip, os.selectSet);
            }
            return found.ToArray();
        }

        /// <summary>
        /// The options are ignored: every object comes back in one result with no token, where the
        /// real collector stops at maxObjects and hands out a token for the rest.
        /// </summary>
        public RetrieveResult RetrievePropertiesEx(ManagedObjectReference propertyCollector, PropertyFilterSpec[] specSet, RetrieveOptions options)
        {
            var objects = Collect(Server(), specSet);
            return objects.Length == 0 ? null : new RetrieveResult { objects = objects };
        }

        /// <summary>
        /// Always faults after the session check, since no token is ever handed out.
        /// </summary>
        public RetrieveResult ContinueRetrievePropertiesEx(ManagedObjectReference propertyCollector, string token)
        {
            Server();
            throw ServerState.Fault("A specified parameter was not correct: token");
        }

        public ManagedObjectReference CreateFilter(ManagedObjectReference propertyCollector, PropertyFilterSpec spec, bool partialUpdates)
        {
            Server();
            string id = "filter-" + ++lastId;
            filters[id] = spec;
            return Mor("PropertyFilter", id);
        }

        /// <summary>
        /// Returns at once instead of waiting for a change, and on each call reports every object
        /// of every filter as entered with all its properties; partialUpdates is ignored, and the
        /// version must be empty or a number, so "3" gives "4".
        /// </summary>
        public UpdateSet WaitForUpdates(ManagedObjectReference propertyCollector, string version)
        {
            var s = Server();
            var updates = filters.Select(f => new PropertyFilterUpdate
            {
                filter = Mor("PropertyFilter", f.Key),
                objectSet = Collect(s, new[] { f.Value }).Select(oc => new ObjectUpdate
                {
                    kind = ObjectUpdateKind.enter,
                    obj = oc.obj,
                    changeSet = (oc.propSet ?? new DynamicProperty[0]).Select(p => new PropertyChange { name = p.name, op = PropertyChangeOp.assign, val = p.val }).ToArray(),
                }).ToArray(),
            }).ToArray();
            return new UpdateSet { version = ((string.IsNullOrEmpty(version) ? 0 : int.Parse(version)) + 1).ToString(), filterSet = updates };
        }

        public void DestroyPropertyFilter(ManagedObjectReference filter)
        {
            Server();
            filters.Remove(filter.Value);
        }

        // ---- tasks ----

        ManagedObjectReference Task(ManagedObjectReference entity, object result, string error)
        {
            string id = "task-" + ++lastId;
            tasks[id] = new TaskInfo
            {
                state = error == null ? TaskInfoState.success : TaskInfoState.error,
                error = error == null ? null : new LocalizedMethodFault { fault = new MethodFault(), localizedMessage = error },
                entity = entity,
                result = result,
            };
            return Mor("Task", id);
        }

        static VmDescription Vm(ServerState s, ManagedObjectReference vm) =>
            s.Vms().Select(v => v.vm).FirstOrDefault(v => vm != null && v.id == vm.Value) ?? throw ServerState.Fault("The object has already been deleted or has not been completely created");

        /// <summary>
        /// The description, memory and quiesce arguments are ignored and no disk file is copied;
        /// the snapshot holds only a copy of the configuration, taken after each tracked disk got
        /// its new change id.
        /// </summary>
        public ManagedObjectReference CreateSnapshot_Task(ManagedObjectReference vm, string name, string description, bool memory, bool quiesce)
        {
            var s = Server();
            var v = Vm(s, vm);
            if (v.config.changeTrackingEnabled)
                foreach (var disk in ServerState.Disks(v.config))
                    s.NewChangeId((VirtualDiskFlatVer2BackingInfo)disk.backing);
            var snapshot = new SnapshotDescription { id = "snapshot-" + ++s.d.lastId, name = name, config = ServerState.Copy(v.config) };
            var parent = ServerState.Flatten(v.snapshots).FirstOrDefault(x => x.id == v.currentSnapshot);
            (parent?.children ?? v.snapshots).Add(snapshot);
            v.currentSnapshot = snapshot.id;
            s.Save();
            return Task(vm, Mor("VirtualMachineSnapshot", snapshot.id), null);
        }

        /// <summary>
        /// consolidate is ignored and no disk file changes; only the snapshot tree in server.xml is
        /// edited.
        /// </summary>
        public ManagedObjectReference RemoveSnapshot_Task(ManagedObjectReference snapshot, bool removeChildren, bool consolidate, bool consolidateSpecified)
        {
            var s = Server();
            foreach (var (dc, host, vm) in s.Vms())
                foreach (var list in new[] { vm.snapshots }.Concat(ServerState.Flatten(vm.snapshots).Select(x => x.children)))
                {
                    int i = list.FindIndex(x => snapshot != null && x.id == snapshot.Value);
                    if (i < 0)
                        continue;
                    var gone = list[i];
                    var parent = ServerState.Flatten(vm.snapshots).FirstOrDefault(x => x.children == list);
                    list.RemoveAt(i);
                    if (!removeChildren)
                        list.InsertRange(i, gone.children);
                    if (!ServerState.Flatten(vm.snapshots).Any(x => x.id == vm.currentSnapshot))
                        vm.currentSnapshot = parent?.id;
                    s.Save();
                    return Task(Mor("VirtualMachine", vm.id), null, null);
                }
            throw ServerState.Fault("The object has already been deleted or has not been completely created");
        }

        /// <summary>
        /// Applies only changeTrackingEnabled from the spec; every other field, device changes
        /// included, is ignored, unlike the real call.
        /// </summary>
        public ManagedObjectReference ReconfigVM_Task(ManagedObjectReference vm, VirtualMachineConfigSpec spec)
        {
            var s = Server();
            var v = Vm(s, vm);
            if (spec.changeTrackingEnabledSpecified)
                v.config.changeTrackingEnabled = spec.changeTrackingEnabled;
            s.Save();
            return Task(vm, null, null);
        }

        /// <summary>
        /// guestFullName becomes the guestId, only devices with operation add are kept, the .vmx
        /// path is always NAME/NAME.vmx on the datastore of vmPathName and the .vmx file is never
        /// written, and a new disk is a file of its full capacity whatever thinProvisioned says.
        /// </summary>
        public ManagedObjectReference CreateVM_Task(ManagedObjectReference folder, VirtualMachineConfigSpec config, ManagedObjectReference pool, ManagedObjectReference host)
        {
            var s = Server();
            int[] ix = Index(host ?? pool);
            var h = s.d.datacenters[ix[0] - 1].hosts[ix[1] - 1];
            var changes = config.deviceChange ?? new VirtualDeviceConfigSpec[0];
            if (changes.Any(c => c.device == null || !c.operationSpecified))
                return Task(null, null, "A specified parameter was not correct: deviceChange");
            var devices = changes.Where(c => c.device != null && c.operation == VirtualDeviceConfigSpecOperation.add).ToList();
            string volume = Regex.Match(config.files?.vmPathName ?? "", @"^\[[^\]]+\]").Value;
            var vm = new VmDescription
            {
                id = "vm-" + ++s.d.lastId,
                name = config.name,
                config = new VirtualMachineConfigInfo
                {
                    guestId = config.guestId,
                    guestFullName = config.guestId,
                    firmware = config.firmware ?? "bios",
                    files = new VirtualMachineFileInfo { vmPathName = volume + " " + config.name + "/" + config.name + ".vmx" },
                    hardware = new VirtualHardware { numCPU = config.numCPUs, memoryMB = (int)config.memoryMB, device = devices.Select(c => c.device).ToArray() },
                },
            };
            Directory.CreateDirectory(Path.GetDirectoryName(s.DatastoreFile(vm.config.files.vmPathName)));
            int disks = 0;
            foreach (var c in devices)
            {
                var disk = c.device as VirtualDisk;
                c.device.deviceInfo = c.device.deviceInfo ?? new Description
                {
                    label = disk != null ? "Hard disk " + ++disks : c.device.GetType().Name,
                    summary = disk != null ? disk.capacityInKB.ToString("N0") + " KB" : c.device.GetType().Name,
                };
                var backing = c.device.backing as VirtualDeviceFileBackingInfo;
                if (disk == null || backing == null || !c.fileOperationSpecified || c.fileOperation != VirtualDeviceConfigSpecFileOperation.create)
                    continue;
                string file = s.DatastoreFile(backing.fileName);
                if (File.Exists(file))
                    return Task(null, null, "The file '" + backing.fileName + "' already exists");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var f = File.Create(file))
                    f.SetLength(disk.capacityInKB * 1024);
            }
            h.vms.Add(vm);
            s.Save();
            return Task(folder, Mor("VirtualMachine", vm.id), null);
        }

        // ---- the environment browser and changed-block tracking ----

        HostDescription BrowserHost(ServerState s, ManagedObjectReference environmentBrowser, ManagedObjectReference host)
        {
            int[] ix = Index(host ?? environmentBrowser);
            return s.d.datacenters[ix[0] - 1].hosts[ix[1] - 1];
        }

        public ConfigTarget QueryConfigTarget(ManagedObjectReference environmentBrowser, ManagedObjectReference host)
        {
            var s = Server();
            var h = BrowserHost(s, environmentBrowser, host);
            return new ConfigTarget
            {
                datastore = h.datastores.Select(ds => new VirtualMachineDatastoreInfo { datastore = s.Summary(ds) }).ToArray(),
                network = h.networks.Select(n => new VirtualMachineNetworkInfo { network = new NetworkSummary { name = n.name, accessible = true } }).ToArray(),
            };
        }

        /// <summary>
        /// The key is ignored and the default devices are only two IDE controllers, where the real
        /// option lists more.
        /// </summary>
        public VirtualMachineConfigOption QueryConfigOption(ManagedObjectReference environmentBrowser, string key, ManagedObjectReference host)
        {
            BrowserHost(Server(), environmentBrowser, host);
            return new VirtualMachineConfigOption
            {
                defaultDevice = new VirtualDevice[]
                {
                    new VirtualIDEController { key = 200, busNumber = 0, deviceInfo = new Description { label = "IDE 0", summary = "IDE 0" } },
                    new VirtualIDEController { key = 201, busNumber = 1, deviceInfo = new Description { label = "IDE 1", summary = "IDE 1" } },
                },
            };
        }

        /// <summary>
        /// The answer always covers the whole rest of the disk from startOffset in one reply, where
        /// real hosts may cover only part and callers loop; changedArea is null when no block
        /// differs.
        /// </summary>
        public DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference vm, ManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId)
        {
            var s = Server();
            var snap = ServerState.Flatten(Vm(s, vm).snapshots).FirstOrDefault(x => snapshot != null && x.id == snapshot.Value)
                ?? throw ServerState.Fault("The object has already been deleted or has not been completely created");
            var disk = ServerState.Disks(snap.config).FirstOrDefault(x => x.key == deviceKey)
                ?? throw ServerState.Fault("A specified parameter was not correct: deviceKey");
            var backing = (VirtualDiskFlatVer2BackingInfo)disk.backing;
            long size = new FileInfo(s.DatastoreFile(backing.fileName)).Length;
            return new DiskChangeInfo { startOffset = startOffset, length = size - startOffset, changedArea = s.Changes(backing.fileName, changeId, backing.changeId, startOffset) };
        }
    }
}
