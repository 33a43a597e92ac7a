using System.Collections;
using System.IO;
using System.Linq;
using VmwareBackup;
using Xunit;

public class CreateVmTests
{
    /// <summary>Calls create_vm as the agent does; gives datastore, new_vmname, poweron, error_create and newvmdk.</summary>
    public static (string datastore, string newName, string poweron, string error, Hashtable newvmdk) CreateVm(string host, string name, string vmdk, long vmdkbytes = 1L << 20)
    {
        string datastore = "", newName = "", poweron = "", error = "";
        Hashtable newvmdk = new Hashtable(), arguments = new Hashtable { { "vmdkbytes", vmdkbytes }, { "guestid", "otherGuest64" }, { "memeory_inmb", 512 } };
        new Vmware().create_vm(host, "root", "secret", "443", name, new[] { vmdk }, ref datastore, ref newvmdk, ref newName, ref poweron, ref error, ref arguments);
        return (datastore, newName, poweron, error, newvmdk);
    }

    [Fact]
    public void Get_datastorename_gives_a_datastore_with_room_or_none()
    {
        string host = Servers.Esxi("esx-ds");
        Assert.Equal(new object[] { "ds1" }, new Vmware().get_datastorename(host, "root", "secret", "443", 1L << 20).Keys.Cast<object>());
        Assert.Empty(new Vmware().get_datastorename(host, "root", "secret", "443", 1L << 30));
    }

    [Fact]
    public void Create_vm_creates_a_new_vm_with_its_disks_and_maps_the_old_disk_paths()
    {
        string host = Servers.Esxi("esx-create");
        var created = CreateVm(host, "restored", "[ds1] vm1/vm1.vmdk\u0006200");

        Assert.Equal(("ds1", "restored", "", ""), (created.datastore, created.newName, created.poweron, created.error));
        Assert.Equal("[ds1] restored/vm1.vmdk", created.newvmdk["[ds1] vm1/vm1.vmdk"]);
        Assert.Equal(200 * 1024, new FileInfo(Servers.File(host, "[ds1] restored/vm1.vmdk")).Length);
        Assert.Contains(@"<vm id=""vm-3"" name=""restored"" power=""poweredOff"">", Servers.ServerXml(host));
        Assert.Contains("<vmPathName>[ds1] restored/restored.vmx</vmPathName>", Servers.ServerXml(host));
    }

    [Fact]
    public void Create_vm_refuses_a_powered_on_vm_of_that_name()
    {
        string host = Servers.Esxi("esx-create-on");
        var created = CreateVm(host, "vm1", "[ds1] vm1/vm1.vmdk");
        Assert.Equal(("poweredon", "Virtual machine  is Poweredon state", ""), (created.poweron, created.error, created.newName));
    }

    [Fact]
    public void Create_vm_names_a_new_vm_after_an_existing_one_with_other_disks()
    {
        string host = Servers.Esxi("esx-create-dup");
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
        Assert.Equal("Unable to find the datastore to create the vm,Please check for permissions and freespace", CreateVm(host, "restored", "[ds1] vm1/vm1.vmdk", 1L << 30).error);
        Assert.DoesNotContain("restored", Servers.ServerXml(host));
    }

    [Fact]
    public void Delete_snapshot_removes_the_named_snapshot_on_an_esxi_host_and_through_a_vcenter()
    {
        string host = Servers.Esxi("esx-snap"), error = "";
        new Vmware().delete_snapshot(host, "root", "secret", "443", "vm2", "[ds1] vm2/vm2.vmx", "patched", ref error);
        string xml = Servers.ServerXml(host);
        Assert.DoesNotContain(@"name=""patched""", xml);
        Assert.Contains(@"name=""base""", xml);
        Assert.Contains(@"name=""other""", xml);

        string vcenter = Servers.VCenter("vc-snap");
        new Vmware().delete_snapshot(vcenter, "root", "secret", "443", "app2", "[dsc] app2/app2.vmx", "nightly", ref error, "dc2");
        Assert.DoesNotContain(@"name=""nightly""", Servers.ServerXml(vcenter));
        Assert.Equal("", error);
    }
}
