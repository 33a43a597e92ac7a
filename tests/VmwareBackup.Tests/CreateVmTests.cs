using System.Collections;
using System.IO;
using System.Linq;
using VmwareBackup;
using Xunit;

public class CreateVmTests
{
    static Hashtable Arguments(long vmdkbytes) => new Hashtable { { "vmdkbytes", vmdkbytes }, { "guestid", "otherGuest64" }, { "memeory_inmb", 512 } };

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
        string datastore = "", newName = "", poweron = "", error = "";
        Hashtable newvmdk = new Hashtable(), arguments = Arguments(1L << 20);
        new Vmware().create_vm(host, "root", "secret", "443", "restored", new[] { "[ds1] vm1/vm1.vmdk\u0006200" }, ref datastore, ref newvmdk, ref newName, ref poweron, ref error, ref arguments);

        Assert.Equal(("ds1", "restored", "", ""), (datastore, newName, poweron, error));
        Assert.Equal("[ds1] restored/vm1.vmdk", newvmdk["[ds1] vm1/vm1.vmdk"]);
        Assert.Equal(200 * 1024, new FileInfo(Servers.File(host, "[ds1] restored/vm1.vmdk")).Length);
        Assert.Contains(@"<vm id=""vm-3"" name=""restored"" power=""poweredOff"">", Servers.ServerXml(host));
        Assert.Contains("<vmPathName>[ds1] restored/restored.vmx</vmPathName>", Servers.ServerXml(host));
    }

    [Fact]
    public void Create_vm_refuses_a_powered_on_vm_of_that_name()
    {
        string host = Servers.Esxi("esx-create-on");
        string datastore = "", newName = "", poweron = "", error = "";
        Hashtable newvmdk = new Hashtable(), arguments = Arguments(1L << 20);
        new Vmware().create_vm(host, "root", "secret", "443", "vm1", new[] { "[ds1] vm1/vm1.vmdk" }, ref datastore, ref newvmdk, ref newName, ref poweron, ref error, ref arguments);
        Assert.Equal(("poweredon", "Virtual machine  is Poweredon state", ""), (poweron, error, newName));
    }

    [Fact]
    public void Create_vm_names_a_new_vm_after_an_existing_one_with_other_disks()
    {
        string host = Servers.Esxi("esx-create-dup");
        string datastore = "", newName = "", poweron = "", error = "";
        Hashtable newvmdk = new Hashtable(), arguments = Arguments(1L << 20);
        new Vmware().create_vm(host, "root", "secret", "443", "vm2", new[] { "[ds1] old/other.vmdk\u0006100" }, ref datastore, ref newvmdk, ref newName, ref poweron, ref error, ref arguments);

        Assert.Matches(@"^vm2_\d+$", newName);
        Assert.Contains($@"name=""{newName}""", Servers.ServerXml(host));
        Assert.Equal($"[ds1] {newName}/other.vmdk", newvmdk["[ds1] old/other.vmdk"]);
        Assert.True(File.Exists(Servers.File(host, (string)newvmdk["[ds1] old/other.vmdk"])));
    }

    [Fact]
    public void Create_vm_reports_when_no_datastore_has_room()
    {
        string host = Servers.Esxi("esx-create-full");
        string datastore = "", newName = "", poweron = "", error = "";
        Hashtable newvmdk = new Hashtable(), arguments = Arguments(1L << 30);
        new Vmware().create_vm(host, "root", "secret", "443", "restored", new[] { "[ds1] vm1/vm1.vmdk" }, ref datastore, ref newvmdk, ref newName, ref poweron, ref error, ref arguments);
        Assert.Equal("Unable to find the datastore to create the vm,Please check for permissions and freespace", error);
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
