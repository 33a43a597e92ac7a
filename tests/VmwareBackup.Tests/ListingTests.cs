using System.Collections;
using System.Collections.Generic;
using VmwareBackup;
using Xunit;

public class ListingTests
{
    [Fact]
    public void GetVMwaremachines_lists_each_vm_with_vmx_disk_chain_and_summaries()
    {
        // Esxi gives vm1 one disk and vm2 a snapshot tree, so vm2's chain lists the child
        // vm2-000002.vmdk before its base vm2.vmdk. "200 KB" comes from the default 200 * 1024
        // bytes divided by 1024 in Servers.Disk.
        string host = Servers.Esxi("esx-list");
        var vms = new List<string>();
        string error = "", version = "";
        new Vmware().GetVMwaremachines(host, "root", "secret", "443", ref vms, ref error, ref version);
        Assert.Equal("", error);
        Assert.Equal("6.7.0", version);
        Assert.Equal(new[]
        {
            "vm1\u0006[ds1] vm1/vm1.vmx\u0006[ds1] vm1/vm1.vmdk\u0008\u0006200 KB",
            "vm2\u0006[ds1] vm2/vm2.vmx\u0006[ds1] vm2/vm2-000002.vmdk\u0006[ds1] vm2/vm2.vmdk\u0008\u0006200 KB",
        }, vms);
    }

    [Theory]
    [InlineData("vcenter", "secret", "Please enter ESXi Username/Password")]
    [InlineData("esxi", "wrong", "Cannot complete login due to an incorrect user name or password.")]
    [InlineData("nohost", "secret", "Unable to connect to the remote server")]
    public void GetVMwaremachines_reports_its_errors(string server, string password, string expected)
    {
        // "no-such-host" has no folder under Servers.Root, so the call has no server to reach and
        // must report the connection message.
        string host = server == "vcenter" ? Servers.VCenter("vc-list-error") : server == "esxi" ? Servers.Esxi("esx-list-error") : "no-such-host";
        var vms = new List<string>();
        string error = "", version = "";
        new Vmware().GetVMwaremachines(host, "root", password, "443", ref vms, ref error, ref version);
        Assert.Equal(expected, error);
        Assert.Empty(vms);
    }

    [Fact]
    public void GetVMdatastore_lists_vms_by_datacenter_and_host_and_marks_an_empty_host()
    {
        // Host h2 in dc1 has no VM, so its expected entry carries the marker string where a VM
        // name, vmx path and size summary would be.
        string host = Servers.VCenter("vc-list");
        var vms = new List<string>();
        string error = "", version = "";
        new Vmware().GetVMdatastore(host, "root", "secret", "443", ref vms, ref error, ref version);
        Assert.Equal("", error);
        Assert.Equal(new[]
        {
            "dc1\u0006h1\u0006app1\u0006[dsa] app1/app1.vmx\u0006\u0008\u0006200 KB",
            "dc1\u0006h2\u0006!!)*&%test!!)*&%\u0006!!)*&%test!!)*&%\u0006\u0008!!)*&%test!!)*&%",
            "dc2\u0006h3\u0006app2\u0006[dsc] app2/app2.vmx\u0006\u0008\u0006200 KB",
        }, vms);

        // Cleared so the second call's outcome isn't mixed with the vCenter entries. Only its
        // error is asserted: GetVMdatastore rejects an ESXi host, the reverse of GetVMwaremachines
        // rejecting a vCenter.
        vms.Clear();
        new Vmware().GetVMdatastore(Servers.Esxi("esx-dc"), "root", "secret", "443", ref vms, ref error, ref version);
        Assert.Equal("Please enter vcenter Username/Password", error);
    }

    [Fact]
    public void GetVMwaremachines_forvmcreation_maps_names_to_disk_chains_and_power_states()
    {
        string host = Servers.Esxi("esx-create-list");
        Hashtable chains = new Hashtable(), power = new Hashtable();
        string error = "", version = "";
        new Vmware().GetVMwaremachines_forvmcreation(host, "root", "secret", "443", ref chains, ref power, ref error, ref version);
        // The chain value holds only the disk paths, child first, in the same order and separator
        // as the listing entries.
        Assert.Equal("[ds1] vm2/vm2-000002.vmdk\u0006[ds1] vm2/vm2.vmdk", chains["vm2"]);
        Assert.Equal("poweredOn", power["vm1"]);
        Assert.Equal("poweredOff", power["vm2"]);

        // Reuses chains, power and error from the first call. Only the error is checked, so the
        // product-mismatch message must replace the earlier empty error.
        new Vmware().GetVMwaremachines_forvmcreation(Servers.VCenter("vc-create-list"), "root", "secret", "443", ref chains, ref power, ref error, ref version);
        Assert.Equal("Please enter ESXi Username/Password", error);

        new Vmware().GetVMwaremachines_forvmcreation("no-such-host", "root", "secret", "443", ref chains, ref power, ref error, ref version);
        Assert.Equal("Unable to connect to the remote server", error);
    }

    [Fact]
    public void CLONE_MOREF_all_maps_names_to_moref_values()
    {
        string host = Servers.Esxi("esx-moref");
        // The call names vm1 and its vmx path, yet the assertion requires entries for both VMs on
        // the host.
        Hashtable morefs = new Vmware().CLONE_MOREF_all(host, "root", "secret", "443", "vm1", "[ds1] vm1/vm1.vmx");
        Assert.Equal(("vm-1", "vm-2"), (morefs["vm1"], morefs["vm2"]));
    }

    [Fact]
    public void Connect_logs_in_and_reports_the_version_or_the_error()
    {
        // Version "6.0.0" differs from the Esxi default, so the assertion shows connect reports
        // the version written into server.xml.
        string host = Servers.Esxi("esx-connect", "6.0.0");
        string success = "", error = "", version = "";
        new Vmware().connect(host, "root", "secret", "443", ref success, ref error, ref version);
        Assert.Equal(("success", "", "6.0.0"), (success, error, version));

        // Reset so the failed login is shown to leave success empty, instead of passing on the
        // value from the first call.
        success = "";
        new Vmware().connect(host, "root", "wrong", "443", ref success, ref error, ref version);
        Assert.Equal(("", "Cannot complete login due to an incorrect user name or password."), (success, error));
    }
}
