using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VmwareBackup;
using Xunit;

public class CreateVmTests
{
    /// <summary>Calls create_vm as the agent does; gives datastore, new_vmname, poweron, error_create and newvmdk.</summary>
    public static (string datastore, string newName, string poweron, string error, Hashtable newvmdk) CreateVm(string host, string name, string vmdk, long vmdkbytes = 1L << 20, string vmdk2 = null, string adapter2 = "")
    {
        string datastore = "", newName = "", poweron = "", error = "";
        // The key "memeory_inmb" is passed as spelled; network_adapter1 names a second network
        // card and is empty by default; vmdkbytes is the room the new VM needs on a datastore.
        Hashtable newvmdk = new Hashtable(), arguments = new Hashtable { { "vmdkbytes", vmdkbytes }, { "guestid", "otherGuest64" }, { "memeory_inmb", 512 }, { "network_adapter1", adapter2 } };
        // Without vmdk2 the VM gets a single disk.
        new Vmware().create_vm(host, "root", "secret", "443", name, vmdk2 == null ? new[] { vmdk } : new[] { vmdk, vmdk2 }, ref datastore, ref newvmdk, ref newName, ref poweron, ref error, ref arguments);
        return (datastore, newName, poweron, error, newvmdk);
    }

    [Fact]
    public void Get_datastorename_gives_a_datastore_with_room_or_none()
    {
        string host = Servers.Esxi("esx-ds");
        // Only ds1 is offered for 1 MiB, and no datastore is offered for 1 GiB, so the second map
        // is empty.
        Assert.Equal(new object[] { "ds1" }, new Vmware().get_datastorename(host, "root", "secret", "443", 1L << 20).Keys.Cast<object>());
        Assert.Empty(new Vmware().get_datastorename(host, "root", "secret", "443", 1L << 30));
    }

    [Fact]
    public void Create_vm_creates_a_new_vm_with_its_disks_and_maps_the_old_disk_paths()
    {
        string host = Servers.Esxi("esx-create");
        var created = CreateVm(host, "restored", "[ds1] vm1/vm1.vmdk\u0006200");

        Assert.Equal(("ds1", "restored", "", ""), (created.datastore, created.newName, created.poweron, created.error));
        // Each old disk path maps to the same file name under a folder named after the new VM.
        Assert.Equal("[ds1] restored/vm1.vmdk", created.newvmdk["[ds1] vm1/vm1.vmdk"]);
        Assert.Equal(200 * 1024, new FileInfo(Servers.File(host, "[ds1] restored/vm1.vmdk")).Length);
        // The new VM is recorded as vm-3, powered off, with its .vmx in its own folder.
        Assert.Contains(@"<vm id=""vm-3"" name=""restored"" power=""poweredOff"">", Servers.ServerXml(host));
        Assert.Contains("<vmPathName>[ds1] restored/restored.vmx</vmPathName>", Servers.ServerXml(host));
    }

    [Fact]
    public void Create_vm_gives_each_device_its_own_key_and_the_second_network_card()
    {
        string host = Servers.Esxi("esx-create-devices");
        // Two disks, plus a second card of type VirtualVmxnet3 beside the VirtualE1000.
        var created = CreateVm(host, "restored", "[ds1] vm1/vm1.vmdk\u0006200", vmdk2: "[ds1] vm1/vm1_1.vmdk\u0006100", adapter2: "VirtualVmxnet3");
        Assert.Equal("", created.error);
        string vm = Regex.Match(Servers.ServerXml(host), @"<vm [^>]*name=""restored"".*?</vm>", RegexOptions.Singleline).Value;
        Assert.Contains(@"xsi:type=""VirtualE1000""", vm);
        Assert.Contains(@"xsi:type=""VirtualVmxnet3""", vm);
        // The regex takes the key element right after each device tag, negative keys included;
        // every key must be unique.
        var keys = Regex.Matches(vm, @"<device [^>]*>\s*<key>(-?\d+)</key>").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(keys.Count, keys.Distinct().Count());
    }

    [Fact]
    public void Create_vm_on_a_host_with_no_network_leaves_the_network_devices_out()
    {
        string host = "esx-create-nonet";
        // A host with one datastore of 104857600 bytes (100 × 1024 × 1024) and no network.
        Servers.Write(host, "VMware ESXi", "6.7.0", @"<datacenter name=""ha-datacenter""><host name=""esx""><datastore name=""ds1"" capacity=""104857600"" /></host></datacenter>");
        var created = CreateVm(host, "restored", "[ds1] vm1/vm1.vmdk\u0006200", adapter2: "VirtualVmxnet3");
        Assert.Equal(("restored", ""), (created.newName, created.error));
        // The requested Vmxnet3 card is left out, and the VM is still created.
        Assert.DoesNotContain("Vmxnet3", Servers.ServerXml(host));
    }

    [Fact]
    public void Create_vm_reports_a_creation_that_fails()
    {
        string host = Servers.Esxi("esx-create-bad");
        // "big" is not a number, so creation fails and no VM named restored remains.
        Assert.StartsWith("Unable to create VM", CreateVm(host, "restored", "[ds1] vm1/vm1.vmdk\u0006big").error);
        Assert.DoesNotContain("restored", Servers.ServerXml(host));

        string error = "";
        new Vmware().create_vmspecific("no-such-host", "root", "secret", "443", "restored", "ds1", new[] { "[ds1] vm1/vm1.vmdk" }, ref error);
        // The connection message is appended to "Unable to create VM" with no separator.
        Assert.Equal("Unable to create VMUnable to connect to the remote server", error);
    }

    [Fact]
    public void Create_vm_refuses_a_powered_on_vm_of_that_name()
    {
        string host = Servers.Esxi("esx-create-on");
        var created = CreateVm(host, "vm1", "[ds1] vm1/vm1.vmdk");
        // vm1 exists and is powered on, so poweron is "poweredon", nothing is created and the new
        // name stays empty; the message keeps its two spaces as written.
        Assert.Equal(("poweredon", "Virtual machine  is Poweredon state", ""), (created.poweron, created.error, created.newName));
    }

    [Fact]
    public void Create_vm_names_a_new_vm_after_an_existing_one_with_other_disks()
    {
        string host = Servers.Esxi("esx-create-dup");
        // vm2 exists with other disks, so the new VM is named vm2_ plus digits and its disk moves
        // under that name.
        var created = CreateVm(host, "vm2", "[ds1] old/other.vmdk\u0006100");

        Assert.Matches(@"^vm2_\d+$", created.newName);
        Assert.Contains($@"name=""{created.newName}""", Servers.ServerXml(host));
        Assert.Equal($"[ds1] {created.newName}/other.vmdk", created.newvmdk["[ds1] old/other.vmdk"]);
        Assert.True(File.Exists(Servers.File(host, (string)created.newvmdk["[ds1] old/other.vmdk"])));
    }

    [Fact]
    public void Create_vm_reports_when_no_datastore_has_room()
    {
        string host = Servers.Esxi("esx-create-full");
        // No datastore has 1 GiB free, so the error points to permissions and free space, and no
        // VM is created.
        Assert.Equal("Unable to find the datastore to create the vm,Please check for permissions and freespace", CreateVm(host, "restored", "[ds1] vm1/vm1.vmdk", 1L << 30).error);
        Assert.DoesNotContain("restored", Servers.ServerXml(host));
    }

    [Fact]
    public void Delete_snapshot_removes_the_named_snapshot_on_an_esxi_host_and_through_a_vcenter()
    {
        string host = Servers.Esxi("esx-snap"), error = "";
        // Only the named snapshot is removed; base and other stay.
        new Vmware().delete_snapshot(host, "root", "secret", "443", "vm2", "[ds1] vm2/vm2.vmx", "patched", ref error);
        string xml = Servers.ServerXml(host);
        Assert.DoesNotContain(@"name=""patched""", xml);
        Assert.Contains(@"name=""base""", xml);
        Assert.Contains(@"name=""other""", xml);

        string vcenter = Servers.VCenter("vc-snap");
        // Through a vCenter the datacenter dc2 is passed as well; the error variable is shared by
        // both calls, so the empty check covers both.
        new Vmware().delete_snapshot(vcenter, "root", "secret", "443", "app2", "[dsc] app2/app2.vmx", "nightly", ref error, "dc2");
        Assert.DoesNotContain(@"name=""nightly""", Servers.ServerXml(vcenter));
        Assert.Equal("", error);

        // A second delete of the same snapshot fails, and the message names the snapshot.
        new Vmware().delete_snapshot(host, "root", "secret", "443", "vm2", "[ds1] vm2/vm2.vmx", "patched", ref error);
        Assert.Equal("Unable to delete the snapshot patched", error);
    }
}
