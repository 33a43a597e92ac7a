// Stand-in for the ESXi / vCenter server behind Vim25Api.VimService (VimService.cs), which can't be
// had here. It runs in process: the server for https://HOST:PORT/sdk is the folder HOST under the folder that
// the environment variable VMWAREBACKUP_SERVERS names. HOST/server.xml describes the server
// (ServerDescription below); a datastore path "[ds1] vm1/vm1.vmdk" is the file HOST/ds1/vm1/vm1.vmdk.
// Every change (snapshots, change ids, reconfiguration, new VMs) is written back to server.xml, and
// the blocks of each disk at each change id are kept in HOST/.cbt, so that they outlast the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Vim25Api
{
    [XmlRoot("server")]
    public class ServerDescription
    {
        public string product;
        public string version;
        public string user;
        public string password;
        public int lastId;
        [XmlElement("datacenter")] public List<DatacenterDescription> datacenters = new List<DatacenterDescription>();
    }

    public class DatacenterDescription
    {
        [XmlAttribute] public string name;
        [XmlElement("host")] public List<HostDescription> hosts = new List<HostDescription>();
    }

    public class HostDescription
    {
        [XmlAttribute] public string name;
        [XmlElement("datastore")] public List<DatastoreDescription> datastores = new List<DatastoreDescription>();
        [XmlElement("network")] public List<NetworkDescription> networks = new List<NetworkDescription>();
        [XmlElement("vm")] public List<VmDescription> vms = new List<VmDescription>();
    }

    public class DatastoreDescription { [XmlAttribute] public string name; [XmlAttribute] public long capacity; }
    public class NetworkDescription { [XmlAttribute] public string name; }

    public class VmDescription
    {
        [XmlAttribute] public string id;
        [XmlAttribute] public string name;
        [XmlAttribute] public VirtualMachinePowerState power;
        [XmlAttribute] public string currentSnapshot;
        public VirtualMachineConfigInfo config;
        [XmlElement("snapshot")] public List<SnapshotDescription> snapshots = new List<SnapshotDescription>();
    }

    public class SnapshotDescription
    {
        [XmlAttribute] public string id;
        [XmlAttribute] public string name;
        public VirtualMachineConfigInfo config;
        [XmlElement("snapshot")] public List<SnapshotDescription> children = new List<SnapshotDescription>();
    }

    /// <summary>One server folder: its description, loaded afresh for each call, and its files.</summary>
    public class ServerState
    {
        const int BlockSize = 64 * 1024;
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(ServerDescription));
        public readonly string folder;
        public readonly ServerDescription d;

        public ServerState(string url)
        {
            string root = Environment.GetEnvironmentVariable("VMWAREBACKUP_SERVERS");
            Uri uri;
            folder = root != null && Uri.TryCreate(url, UriKind.Absolute, out uri) ? Path.Combine(root, uri.Host) : null;
            if (folder == null || !File.Exists(Path.Combine(folder, "server.xml")))
                throw new WebException("Unable to connect to the remote server", WebExceptionStatus.ConnectFailure);
            using (var s = File.OpenRead(Path.Combine(folder, "server.xml")))
                d = (ServerDescription)serializer.Deserialize(s);
            foreach (var vm in Vms().Where(v => v.vm.id == null))
                vm.vm.id = "vm-" + ++d.lastId;
        }

        public void Save()
        {
            string file = Path.Combine(folder, "server.xml");
            using (var s = File.Create(file + ".new"))
                serializer.Serialize(s, d);
            File.Copy(file + ".new", file, true);
            File.Delete(file + ".new");
        }

        public static SoapException Fault(string message) => new SoapException(message, SoapException.ServerFaultCode);

        public IEnumerable<(int dc, int host, VmDescription vm)> Vms() =>
            d.datacenters.SelectMany((dc, i) => dc.hosts.SelectMany((h, j) => h.vms.Select(v => (i + 1, j + 1, v))));

        /// <summary>The real file behind a datastore path such as "[ds1] vm1/vm1.vmdk".</summary>
        public string DatastoreFile(string path)
        {
            Match m = Regex.Match(path ?? "", @"^\[([^\]]+)\]\s*(.*)$");
            if (!m.Success)
                throw Fault("Invalid datastore path '" + path + "'.");
            return Path.Combine(folder, m.Groups[1].Value, m.Groups[2].Value);
        }

        public DatastoreSummary Summary(DatastoreDescription ds)
        {
            string dir = Path.Combine(folder, ds.name);
            long used = Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0;
            return new DatastoreSummary { datastore = Mor("Datastore", "datastore-" + ds.name), name = ds.name, capacity = ds.capacity, freeSpace = ds.capacity - used, accessible = true };
        }

        public static ManagedObjectReference Mor(string type, string value) => new ManagedObjectReference { type = type, Value = value };

        public static IEnumerable<VirtualDisk> Disks(VirtualMachineConfigInfo config) =>
            config?.hardware?.device?.OfType<VirtualDisk>() ?? Enumerable.Empty<VirtualDisk>();

        public static IEnumerable<SnapshotDescription> Flatten(IEnumerable<SnapshotDescription> list) =>
            list.SelectMany(s => new[] { s }.Concat(Flatten(s.children)));

        public static T Copy<T>(T value)
        {
            var x = new XmlSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                x.Serialize(ms, value);
                ms.Position = 0;
                return (T)x.Deserialize(ms);
            }
        }

        string MapFile(string changeId) =>
            Path.Combine(folder, ".cbt", BitConverter.ToString(SHA1.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(changeId))).Replace("-", ""));

        /// <summary>Gives the disk a new change id and keeps a hash of each of its blocks under it.</summary>
        public void NewChangeId(VirtualDiskFlatVer2BackingInfo backing)
        {
            backing.changeId = "52 " + BitConverter.ToString(Guid.NewGuid().ToByteArray()).Replace("-", " ").ToLower() + "/" + ++d.lastId;
            Directory.CreateDirectory(Path.Combine(folder, ".cbt"));
            var lines = new List<string> { backing.fileName };
            using (var f = File.OpenRead(DatastoreFile(backing.fileName)))
            using (var sha = SHA1.Create())
            {
                var buffer = new byte[BlockSize];
                int n;
                while ((n = f.Read(buffer, 0, BlockSize)) > 0)
                    lines.Add(n + " " + Convert.ToBase64String(sha.ComputeHash(buffer, 0, n)));
            }
            File.WriteAllLines(MapFile(backing.changeId), lines);
        }

        /// <summary>The byte extents from start on that differ between the block maps of two change ids of one disk.</summary>
        public DiskChangeExtent[] Changes(string fileName, string oldId, string newId, long start)
        {
            string oldMap = MapFile(oldId ?? ""), newMap = MapFile(newId ?? "");
            string[] before = File.Exists(oldMap) ? File.ReadAllLines(oldMap) : new string[0];
            // A change id of "*", which vSphere accepts in QueryChangedDiskAreas to ask for all
            // allocated areas, has no block map here and so gives this fault, as does an id that
            // belongs to another disk.
            if (!File.Exists(newMap) || before.FirstOrDefault() != fileName)
                throw Fault("A specified parameter was not correct: changeId");
            string[] after = File.ReadAllLines(newMap);
            var extents = new List<DiskChangeExtent>();
            for (int i = 1; i < after.Length; i++)
            {
                long offset = (long)(i - 1) * BlockSize, length = long.Parse(after[i].Split(' ')[0]);
                if (offset + length <= start || (i < before.Length && before[i] == after[i]))
                    continue;
                DiskChangeExtent last = extents.LastOrDefault();
                if (last != null && last.start + last.length == offset)
                    last.length += length;
                else
                    extents.Add(new DiskChangeExtent { start = offset, length = length });
            }
            return extents.Count == 0 ? null : extents.ToArray();
        }
    }
}
