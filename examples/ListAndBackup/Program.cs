// The library's example: lists the VMs of an ESXi host and backs one up, as a backup agent would.
// Usage: ListAndBackup HOST USER PASSWORD VMNAME BACKUPFOLDER
using System;
using System.Collections.Generic;
using System.IO;
using VmwareBackup;

static class Program
{
    static int Main(string[] args)
    {
        // Arguments are taken by position with no count check, so fewer than five throw
        // IndexOutOfRangeException before anything connects.
        string host = args[0], user = args[1], password = args[2], vmname = args[3];
        string backupfolder = Path.GetFullPath(args[4]) + Path.DirectorySeparatorChar;
        var vmware = new Vmware();

        var vms = new List<string>();
        string error = "", version = "";
        vmware.GetVMwaremachines(host, user, password, "443", ref vms, ref error, ref version);
        Console.WriteLine("ESXi " + version + (error == "" ? "" : ", error: " + error));
        string vmxpath = null;
        foreach (string vm in vms)
        {
            string[] part = vm.Split('\u0008')[0].Split('\u0006');
            Console.WriteLine("  " + part[0] + "  " + part[1] + "  disks: " + string.Join(" <- ", part, 2, part.Length - 2));
            // When several entries share the name, the last one's path wins.
            if (part[0] == vmname)
                vmxpath = part[1];
        }
        // Exit code 1, with no backup, when no listed VM has that name.
        if (vmxpath == null)
            return 1;

        vmware.Vm_backup(host, user, password, "443", vmname, vmxpath, "", backupfolder, "", ref error);
        Console.WriteLine("Backup of " + vmname + ": " + (error == "" ? "done" : error));
        // The files are read from the folder "HOST VMNAME" under the backup folder;
        // Directory.GetFiles throws if that folder does not exist.
        foreach (string file in Directory.GetFiles(Path.Combine(backupfolder, host + " " + vmname)))
            Console.WriteLine("  " + Path.GetFileName(file) + "  " + new FileInfo(file).Length + " bytes");
        return error == "" ? 0 : 1;
    }
}
