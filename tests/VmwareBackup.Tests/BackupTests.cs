/*
 * Runs whole backups and a restore through Vmware against servers made by Servers, then checks the
 * copied disks, the INI records and the server's VM description. Backup runs Vm_backup with fixed
 * credentials and port 443 and requires the error to stay empty. Ini reads one key of one section
 * from a written INI file. Each test creates its server under its own name.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using VmwareBackup;
using Xunit;

public class BackupTests
{
    /// <summary>
    /// Reads the file once and returns the text after "key=" on the first matching line of the
    /// section, or null when the section or key is missing; a line starting with [ switches the
    /// section, and a key must start its line exactly.
    /// </summary>
    static string Ini(string file, string section, string key)
    {
        string current = null;
        foreach (string line in File.ReadAllLines(file))
            if (line.StartsWith("["))
                current = line.Trim('[', ']');
            else if (current == section && line.StartsWith(key + "="))
                return line.Substring(key.Length + 1);
        return null;
    }

    static string Backup(string host, string vm, string ds, string dc = null, string vcHost = null)
    {
        // The backup set is placed under this folder: "host vm/" for an ESXi host, or
        // "datacenter/host vm/" through a vCenter.
        string folder = Servers.Temp(), error = "";
        new Vmware().Vm_backup(host, "root", "secret", "443", vm, $"[{ds}] {vm}/{vm}.vmx", "", folder, "", ref error, dc, vcHost);
        Assert.Equal("", error);
        return folder;
    }

    /// <summary>The VM's element in the server description, up to its first snapshot or its end.</summary>
    static string VmXml(string host, string vm) => Regex.Match(Servers.ServerXml(host), $@"<vm [^>]*name=""{vm}"".*?</vm>", RegexOptions.Singleline).Value;

    [Fact]
    public void Full_backup_from_an_esxi_67_host_copies_each_disk_and_records_it()
    {
        string host = Servers.Esxi("esx-bk67");
        // The set folder is the server name, a space and the VM name.
        string folder = Backup(host, "vm1", "ds1"), set = folder + host + " vm1/", ini = set + "backup.ini";

        Assert.Equal(File.ReadAllBytes(Servers.File(host, "[ds1] vm1/vm1.vmdk")), File.ReadAllBytes(set + "vm1.vmdk"));
        Assert.Equal(("success", "1", "200 KB"), (Ini(ini, "vm1", "BackupStatus"), Ini(ini, "vm1", "Backupcount"), Ini(ini, "Size_vmdk", "vm1.vmdk")));
        Assert.Equal(("otherGuest64", "2048", "2", "LSI Logic", "VirtualE1000", "bios"),
            (Ini(ini, "vm1", "guestid"), Ini(ini, "vm1", "memoryMB"), Ini(ini, "vm1", "numcpu"), Ini(ini, "vm1", "scsicontroller"), Ini(ini, "vm1", "network_adapter"), Ini(ini, "vm1", "firmware")));
        string vm = VmXml(host, "vm1");
        string changeId = Regex.Match(vm, "<changeId>(.*?)</changeId>").Groups[1].Value;
        Assert.Equal(changeId + "\u00062000", Ini(ini, "vm1", "#ds1# vm1/vm1.vmdk"));
        // Change tracking is left on, and the backup's snapshot is gone once the run ends.
        Assert.Contains("<changeTrackingEnabled>true</changeTrackingEnabled>", vm);
        Assert.DoesNotContain("<snapshot ", vm);
        Assert.Equal(("\u0006" + host, "vm1"), (Ini(folder + "viminfo.ini", "vmbackup", "ipaddr"), Ini(folder + "viminfo.ini", host, "backupvm")));
        // No psd.txt may remain in the "bin 6.5" tool folder once the backup ends.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(Vmware).Assembly.Location), "bin 6.5", "psd.txt")));
    }

    [Fact]
    public void Incremental_backup_copies_the_changed_extents_on_the_next_run()
    {
        string host = Servers.Esxi("esx-inc"), disk = Servers.File(host, "[ds1] vm1/vm1.vmdk");
        string folder = Backup(host, "vm1", "ds1"), set = folder + host + " vm1/";
        using (var f = File.OpenWrite(disk))
        {
            // Four bytes change at offset 150000 after the full backup, inside the 64 KiB block
            // that starts at 131072 (2 × 65536 ≤ 150000 < 3 × 65536).
            f.Position = 150000;
            f.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
        }
        string full = "", m_inc = "", cid = "";
        // Passing the stored record as the current one leaves it unchanged, so the choice must be
        // an incremental.
        var disks = new Hashtable { { "[ds1] vm1/vm1.vmdk", Ini(set + "backup.ini", "vm1", "#ds1# vm1/vm1.vmdk") } };
        Vmware.getFull_IncStatus("vm1", set + "backup.ini", "vm1", ref full, ref m_inc, disks, set, ref cid);
        Assert.Equal("INCBACKUP", full);

        string error = "";
        // The second run copies only the listed extents; changefile.txt beside the assembly holds
        // the one block as a tab, its start and its length, and the backup copy must then equal
        // the whole changed disk.
        new Vmware().Vm_backup(host, "root", "secret", "443", "vm1", "[ds1] vm1/vm1.vmx", "", folder, "", ref error);
        Assert.Equal("", error);
        Assert.Equal("\t131072\t65536", File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Vmware).Assembly.Location), "changefile.txt")).TrimEnd());
        Assert.Equal(File.ReadAllBytes(disk), File.ReadAllBytes(set + "vm1.vmdk"));
        // The count rises from 1 to 2 on the second run.
        Assert.Equal(("2", "success"), (Ini(set + "backup.ini", "vm1", "Backupcount"), Ini(set + "backup.ini", "vm1", "BackupStatus")));
    }

    [Fact]
    public void Incremental_backup_reads_a_record_that_holds_only_the_change_id()
    {
        string host = Servers.Esxi("esx-inc-old"), disk = Servers.File(host, "[ds1] vm1/vm1.vmdk");
        string folder = Backup(host, "vm1", "ds1"), set = folder + host + " vm1/";
        File.WriteAllText(set + "backup.ini", File.ReadAllText(set + "backup.ini").Replace("\u00062000", ""));
        // The disk is replaced with 200 KiB of zeros, so the copy matches only if the run wrote
        // these bytes.
        File.WriteAllBytes(disk, new byte[200 * 1024]);

        string error = "";
        new Vmware().Vm_backup(host, "root", "secret", "443", "vm1", "[ds1] vm1/vm1.vmx", "", folder, "", ref error);
        Assert.Equal(("", "2"), (error, Ini(set + "backup.ini", "vm1", "Backupcount")));
        Assert.Equal(File.ReadAllBytes(disk), File.ReadAllBytes(set + "vm1.vmdk"));
        Assert.DoesNotContain("<snapshot ", VmXml(host, "vm1"));
    }

    [Fact]
    public void Full_backup_from_an_esxi_60_host_runs_the_older_disk_tool()
    {
        // A 6.0.0 host uses the "bin" tool folder, where the same psd.txt check applies.
        string host = Servers.Esxi("esx-bk60", "6.0.0");
        string set = Backup(host, "vm1", "ds1") + host + " vm1/";
        Assert.Equal(File.ReadAllBytes(Servers.File(host, "[ds1] vm1/vm1.vmdk")), File.ReadAllBytes(set + "vm1.vmdk"));
        Assert.Equal("success", Ini(set + "backup.ini", "vm1", "BackupStatus"));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(Vmware).Assembly.Location), "bin", "psd.txt")));
    }

    [Fact]
    public void Backup_through_a_vcenter_files_the_set_under_datacenter_and_host()
    {
        string host = Servers.VCenter("vc-bk");
        // Through a vCenter, the datacenter and host given to Vm_backup form the set path dc1/h1
        // app1/ and the viminfo.ini section "dc1\th1", joined by a tab.
        string folder = Backup(host, "app1", "dsa", "dc1", "h1"), set = folder + "dc1/h1 app1/";
        Assert.Equal(File.ReadAllBytes(Servers.File(host, "[dsa] app1/app1.vmdk")), File.ReadAllBytes(set + "app1.vmdk"));
        Assert.Equal("success", Ini(set + "backup.ini", "app1", "BackupStatus"));
        Assert.Equal("app1", Ini(folder + "viminfo.ini", "dc1\th1", "backupvm"));
    }

    [Fact]
    public void Backup_reports_other_snapshots_an_unknown_vm_and_an_unreachable_server()
    {
        string host = Servers.Esxi("esx-bk-error"), folder = Servers.Temp(), error = "";
        // vm2 already has snapshots of its own, so the backup is skipped and its record asks for a
        // full backup next time with EnableFullbkp=true.
        new Vmware().Vm_backup(host, "root", "secret", "443", "vm2", "[ds1] vm2/vm2.vmx", "", folder, "", ref error);
        Assert.Equal("Snapshot failure ::other snapshots found,skipping the backup", error);
        string ini = folder + host + " vm2/backup.ini";
        Assert.Equal(("failure", "true"), (Ini(ini, "vm2", "BackupStatus"), Ini(ini, "vm2", "EnableFullbkp")));

        // The error variable is shared between cases, so it is cleared before each call.
        error = "";
        new Vmware().Vm_backup(host, "root", "secret", "443", "vm9", "[ds1] vm9/vm9.vmx", "", folder, "", ref error);
        Assert.Equal("vmware machine not found", error);

        error = "";
        new Vmware().Vm_backup("no-such-host", "root", "secret", "443", "vm1", "[ds1] vm1/vm1.vmx", "", folder, "", ref error);
        Assert.Equal("Unable to connect to the remote server, Please check network connectivity", error);
    }

    [Fact]
    public void Restorevm_copies_the_backup_into_the_disk_of_a_new_vm()
    {
        string host = Servers.Esxi("esx-restore");
        string newDisk = (string)CreateVmTests.CreateVm(host, "restored", "[ds1] vm1/vm1.vmdk\u0006200").newvmdk["[ds1] vm1/vm1.vmdk"];
        string backup = Servers.Temp() + "vm1.vmdk";
        var data = new byte[200 * 1024];
        // A fixed seed writes the same bytes on every run.
        new Random(7).NextBytes(data);
        File.WriteAllBytes(backup, data);

        // Restorevm takes the new VM's disk path from create_vm's map, together with the local
        // backup file.
        new Vmware().Restorevm(host, "root", "secret", "443", newDisk, backup, "[ds1] restored/restored.vmx");
        Assert.Equal(data, File.ReadAllBytes(Servers.File(host, "[ds1] restored/vm1.vmdk")));
    }
}
