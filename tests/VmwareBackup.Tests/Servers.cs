/*
 * Builds per-host folders under one temporary root that the code under test finds through the
 * VMWAREBACKUP_SERVERS variable. Each host folder holds a server.xml written by Write, with the VM
 * and device XML composed by Vm, Disk and Host. It also holds datastore folders with the disk
 * files that Disk and Parent write. Esxi and VCenter are the layouts the tests use, and ServerXml
 * reads the written file back.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// The tests share the process-wide VMWAREBACKUP_SERVERS setting and the bin folders beside the
// assembly, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Writes stand-in servers (shared/JOBS.md) into a fresh folder, one folder per host name.</summary>
static class Servers
{
    /// <summary>
    /// A GUID in "N" format (no hyphens) gives each test run its own root, so leftover folders from
    /// other runs are never picked up.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "vmwarebackup-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The static constructor runs before any member of Servers is used, so the root exists and the
    /// variable is set before a test builds a host.
    /// </summary>
    static Servers()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("VMWAREBACKUP_SERVERS", Root);
    }

    public static string Temp()
    {
        // The trailing "/" lets callers append file names by plain concatenation.
        string dir = Path.Combine(Root, "tmp-" + Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Maps a datastore path to a file under the host folder. "[ds1] vm1/vm1.vmdk" takes "ds1"
    /// between the bracket and ']', skips "] ", and yields Root/host/ds1/vm1/vm1.vmdk. The input
    /// must start with '[' and have exactly one space after ']'.
    /// </summary>
    public static string File(string host, string datastorePath) =>
        Path.Combine(Root, host, datastorePath.Substring(1, datastorePath.IndexOf(']') - 1), datastorePath.Substring(datastorePath.IndexOf(']') + 2));

    static string Disk(string host, int key, string file, string parent = null, int bytes = 200 * 1024)
    {
        var data = new byte[bytes];
        // Seeding with key + file.Length makes the content repeatable. For key 2000 and "[ds1]
        // vm1/vm1.vmdk" (18 characters), the seed is 2018.
        new Random(key + file.Length).NextBytes(data);
        Directory.CreateDirectory(Path.GetDirectoryName(File(host, file)));
        System.IO.File.WriteAllBytes(File(host, file), data);
        // Key 2000 yields label "Hard disk 1" and unit number 0. The summary and capacity are
        // bytes / 1024, so the default is 200 KB. controllerKey 1000 points at the SCSI controller
        // that Vm emits.
        return $@"<device xsi:type=""VirtualDisk""><key>{key}</key><deviceInfo><label>Hard disk {key - 1999}</label><summary>{bytes / 1024} KB</summary></deviceInfo>
<backing xsi:type=""VirtualDiskFlatVer2BackingInfo""><fileName>{file}</fileName><diskMode>persistent</diskMode>{(parent == null ? "" : Parent(host, parent))}</backing>
<controllerKey>1000</controllerKey><unitNumber>{key - 2000}</unitNumber><capacityInKB>{bytes / 1024}</capacityInKB></device>";
    }

    static string Parent(string host, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File(host, file)));
        // The base disk of a chain gets only placeholder text. The child file written by Disk
        // carries the random bytes.
        System.IO.File.WriteAllText(File(host, file), "base");
        return $"<parent><fileName>{file}</fileName></parent>";
    }

    /// <summary>
    /// An empty snapshots string gives one flat disk. Any snapshot XML instead gives the child
    /// name-000002.vmdk with the base name.vmdk as its parent. The snapshot XML itself is appended
    /// after &lt;/config&gt;.
    /// </summary>
    public static string Vm(string host, string name, string ds, string power = "poweredOff", bool cbt = false, string snapshots = "", bool twoDisks = false) =>
        $@"<vm name=""{name}"" power=""{power}""><config><guestId>otherGuest64</guestId><guestFullName>Other (64-bit)</guestFullName><firmware>bios</firmware>
<changeTrackingEnabled>{cbt.ToString().ToLower()}</changeTrackingEnabled><files><vmPathName>[{ds}] {name}/{name}.vmx</vmPathName></files>
<hardware><numCPU>2</numCPU><memoryMB>2048</memoryMB>
<device xsi:type=""VirtualLsiLogicController""><key>1000</key><deviceInfo><label>SCSI controller 0</label><summary>LSI Logic</summary></deviceInfo><busNumber>0</busNumber></device>
{(snapshots == "" ? Disk(host, 2000, $"[{ds}] {name}/{name}.vmdk") : Disk(host, 2000, $"[{ds}] {name}/{name}-000002.vmdk", $"[{ds}] {name}/{name}.vmdk"))}
{(twoDisks ? Disk(host, 2001, $"[{ds}] {name}/{name}_1.vmdk", bytes: 100 * 1024) : "")}
<device xsi:type=""VirtualE1000""><key>4000</key><deviceInfo><label>Network adapter 1</label><summary>VM Network</summary></deviceInfo></device>
<device xsi:type=""VirtualMachineVideoCard""><key>500</key><deviceInfo><label>Video card </label><summary>Video card</summary></deviceInfo><videoRamSizeInKB>8192</videoRamSizeInKB><numDisplays>1</numDisplays><use3dRenderer>automatic</use3dRenderer></device>
</hardware></config>{snapshots}</vm>";

    public static void Write(string host, string product, string version, string datacenters)
    {
        Directory.CreateDirectory(Path.Combine(Root, host));
        // Every host gets the same fixed user and password. The tests pass "wrong" as the password
        // to get the login failure message.
        System.IO.File.WriteAllText(Path.Combine(Root, host, "server.xml"),
            $@"<server xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""><product>{product}</product><version>{version}</version>
<user>root</user><password>secret</password>{datacenters}</server>");
    }

    public static string Host(string name, string ds, long capacity, params string[] vms) =>
        $@"<host name=""{name}""><datastore name=""{ds}"" capacity=""{capacity}"" /><network name=""VM Network"" />{string.Concat(vms)}</host>";

    /// <summary>An ESXi host: vm1 powered on with change tracking off, vm2 with a snapshot tree.</summary>
    public static string Esxi(string host, string version = "6.7.0", long capacity = 100L << 20)
    {
        // The default capacity 100L << 20 is 104857600 bytes. The host name gets ".local"
        // appended, and the single datacenter is "ha-datacenter".
        Write(host, "VMware ESXi", version, $@"<datacenter name=""ha-datacenter"">{Host(host + ".local", "ds1", capacity,
            Vm(host, "vm1", "ds1", "poweredOn"),
            Vm(host, "vm2", "ds1", cbt: true, snapshots: @"<snapshot id=""snapshot-1"" name=""base""><snapshot id=""snapshot-2"" name=""patched"" /></snapshot><snapshot id=""snapshot-3"" name=""other"" />"))}</datacenter>");
        return host;
    }

    /// <summary>A vCenter: dc1 with host h1 (app1) and h2 (no VM), dc2 with host h3 (app2).</summary>
    public static string VCenter(string host, string version = "6.7.0")
    {
        // Each datastore has 1L << 30 = 1073741824 bytes of capacity. h2 is given no VM, so
        // listings must handle an empty host.
        Write(host, "VMware vCenter Server", version,
            $@"<datacenter name=""dc1"">{Host("h1", "dsa", 1L << 30, Vm(host, "app1", "dsa", "poweredOn"))}{Host("h2", "dsb", 1L << 30)}</datacenter>
<datacenter name=""dc2"">{Host("h3", "dsc", 1L << 30, Vm(host, "app2", "dsc", cbt: true, snapshots: @"<snapshot id=""snapshot-1"" name=""nightly"" />"))}</datacenter>");
        return host;
    }

    public static string ServerXml(string host) => System.IO.File.ReadAllText(Path.Combine(Root, host, "server.xml"));
}
