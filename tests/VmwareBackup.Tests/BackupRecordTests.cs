/*
 * Exercises the static record helpers of Vmware against INI files and files written beside the
 * test assembly. FullOrIncremental builds one backup folder per case, writes a backup.ini for vm1
 * and optionally a copy of its disk, and then asks getFull_IncStatus to choose between a full and
 * an incremental run. The other tests cover the cancel flag in the [vmbackup] section, the agent's
 * cancel-file handshake, deleting a backup set, the trace and config files for each disk-tool
 * folder, and the thumbprint script. Two tests change a shared file or a static field and undo the
 * change within the same test.
 */
using System;
using System.Collections;
using System.IO;
using VmwareBackup;
using Xunit;

/// <summary>The backup records in INI files and the files beside the assembly that every job uses.</summary>
public class BackupRecordTests
{
    /// <summary>
    /// Folder of the Vmware assembly, where these tests place IBLocalService.txt and find the "bin"
    /// and "bin 6.5" folders.
    /// </summary>
    static readonly string AssemblyFolder = Path.GetDirectoryName(typeof(Vmware).Assembly.Location);

    /// <summary>A backup folder after a good backup of vm1's one disk, with one record changed.</summary>
    static (string full, string m_inc) FullOrIncremental(string count = "3", string status = "success", string vmLine = "", string cancel = "false", string disk = "52 ab cd/7\u00062000", bool backupFile = true)
    {
        string dir = Servers.Temp();
        // The default record is a good backup: count 3, status success, and an entry for "[ds1]
        // vm1/vm1.vmdk" (written with #ds1# in place of the brackets) that equals the default disk
        // argument; vmLine adds one extra key to [vm1], and cancel sets cancel_bkpvm1.
        File.WriteAllText(dir + "backup.ini", $"[vm1]\r\nBackupcount={count}\r\nBackupStatus={status}\r\n#ds1# vm1/vm1.vmdk=52 ab cd/7\u00062000\r\n{vmLine}\r\n[vmbackup]\r\ncancel_bkpvm1={cancel}\r\n");
        // Without the local copy of the disk, the previous set is incomplete and the test expects
        // a full backup.
        if (backupFile)
            File.WriteAllText(dir + "vm1.vmdk", "disk");
        string full = "", m_inc = "", cid = "";
        // The Hashtable holds the disk's current record, keyed by its datastore path; an
        // incremental is expected only when that record equals the stored one.
        Vmware.getFull_IncStatus("vm1", dir + "backup.ini", "vm1", ref full, ref m_inc, new Hashtable { { "[ds1] vm1/vm1.vmdk", disk } }, dir, ref cid);
        return (full, m_inc);
    }

    [Fact]
    public void GetFull_IncStatus_chooses_incremental_after_a_good_backup_and_full_with_no_record()
    {
        // With every condition met, the choice is INCBACKUP and m_inc echoes the stored count 3; a
        // fresh folder with no backup.ini gives FULLBACKUP with 1.
        Assert.Equal(("INCBACKUP", "3"), FullOrIncremental());
        string full = "", m_inc = "", cid = "", dir = Servers.Temp();
        Vmware.getFull_IncStatus("vm1", dir + "backup.ini", "vm1", ref full, ref m_inc, new Hashtable(), dir, ref cid);
        Assert.Equal(("FULLBACKUP", "1"), (full, m_inc));
    }

    [Fact]
    public void GetFull_IncStatus_falls_back_to_a_full_backup()
    {
        // Each case breaks one condition: a count of 15 or 0, a missing disk copy, a changed disk
        // record, a Querydisk_Error or EnableFullbkp key, a set cancel flag, or a failed last
        // backup; each of them leads to a full backup.
        Assert.Equal(("FULLBACKUP", "1"), FullOrIncremental(count: "15"));
        Assert.Equal(("FULLBACKUP", "1"), FullOrIncremental(count: "0"));
        Assert.Equal(("FULLBACKUP", "1"), FullOrIncremental(backupFile: false));
        Assert.Equal(("FULLBACKUP", "1"), FullOrIncremental(disk: ""));
        Assert.Equal(("FULLBACKUP", "1"), FullOrIncremental(vmLine: "Querydisk_Error=1"));
        Assert.Equal(("FULLBACKUP", "1"), FullOrIncremental(vmLine: "EnableFullbkp=true"));
        Assert.Equal(("FULLBACKUP", "1"), FullOrIncremental(cancel: "true"));
        Assert.Equal(("FULLBACKUP", "1"), FullOrIncremental(status: "failure"));
    }

    [Fact]
    public void Get_cancelstatus_reads_the_vms_cancel_flag()
    {
        string ini = Servers.Temp() + "backup.ini";
        File.WriteAllText(ini, "[vmbackup]\r\ncancel_bkpvm1=true\r\ncancel_bkpvm2=yes\r\n");
        bool vm1 = false, vm2 = true, vm3 = true;
        Vmware.get_cancelstatus("vm1", ini, ref vm1);
        Vmware.get_cancelstatus("vm2", ini, ref vm2);
        Vmware.get_cancelstatus("vm3", ini, ref vm3);
        // Only the exact value true sets the flag; "yes" and a missing key both give false, even
        // when the variable started as true.
        Assert.Equal((true, false, false), (vm1, vm2, vm3));
    }

    [Fact]
    public void Checkforcancel_reads_the_agents_cancel_file_and_answers_it()
    {
        string local = Servers.Temp();
        // The file beside the assembly names the agent's local folder on its first line.
        File.WriteAllText(Path.Combine(AssemblyFolder, "IBLocalService.txt"), local + "\r\n");
        try
        {
            // With no sch_term_vmware.txt there is no cancel; once that file holds 3,
            // checkforcancel reports a cancel, and calling it with true answers by writing the
            // same 3 to sch_term_vmware_cmp.txt.
            Assert.False(new Vmware().checkforcancel("", false));
            File.WriteAllText(local + "sch_term_vmware.txt", "3\r\n");
            Assert.True(new Vmware().checkforcancel("", false));
            new Vmware().checkforcancel("", true);
            Assert.Equal("3", File.ReadAllText(local + "sch_term_vmware_cmp.txt").Trim());
        }
        finally
        {
            // Removed afterwards because every job reads this file from the shared assembly
            // folder.
            File.Delete(Path.Combine(AssemblyFolder, "IBLocalService.txt"));
        }
    }

    [Fact]
    public void DeleteBackupsetfolder_removes_read_only_files()
    {
        string dir = Servers.Temp();
        Directory.CreateDirectory(dir + "sub");
        File.WriteAllText(dir + "sub/vm1.vmdk", "disk");
        // The read-only attribute must not stop the whole folder tree from being removed.
        File.SetAttributes(dir + "sub/vm1.vmdk", FileAttributes.ReadOnly);
        Vmware.DeleteBackupsetfolder(dir);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void Writetrace_and_writeconfig_write_into_the_disk_tools_folder_of_the_server_version()
    {
        // An empty sTraceinfo selects the "bin" folder and a config that also turns off SSL
        // certificate checks; "6.7" selects "bin 6.5", a trace file named with 6.5, and a config
        // of one line.
        Vmware.sTraceinfo = "";
        string marker = Guid.NewGuid().ToString();
        Vmware.writetrace(marker);
        new Vmware().writeconfig();
        Assert.Contains(" :: " + marker, File.ReadAllText(Path.Combine(AssemblyFolder, "bin", "vmwarebkptrace.txt")));
        Assert.Equal(new[] { "vixDiskLib.transport.LogLevel=6", "vixDiskLib.VerifySSLCertificates=0" }, File.ReadAllLines(Path.Combine(AssemblyFolder, "bin", "config")));

        Vmware.sTraceinfo = "6.7";
        Vmware.writetrace(marker);
        new Vmware().writeconfig();
        // Reset before the asserts, so a failing assert cannot leave the static field set for
        // later tests.
        Vmware.sTraceinfo = "";
        Assert.Contains(" :: " + marker, File.ReadAllText(Path.Combine(AssemblyFolder, "bin 6.5", "vmwarebkptrace6.5.txt")));
        Assert.Equal(new[] { "vixDiskLib.transport.LogLevel=6" }, File.ReadAllLines(Path.Combine(AssemblyFolder, "bin 6.5", "config")));
    }

    [Fact]
    public void GetThumbprint_writes_the_script_for_the_server_and_runs_it()
    {
        // No server answers for this name, so no thumbprint comes back; the script still names the
        // server, with the single quote doubled as a PowerShell single-quoted string requires.
        Assert.Equal("", new Vmware().getThumbprint("esx'1"));
        string script = File.ReadAllText(Path.Combine(System.Windows.Forms.Application.StartupPath, "Thumbprint.ps1"));
        Assert.Contains("$vcurl ='https://esx''1'", script);
        Assert.Contains("Get-SSLThumbprint $vcurl", script);
    }
}
