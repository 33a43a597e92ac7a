// Stand-in for vmdisk.exe / vmdisk6.5.exe, the VDDK disk tool that src/ starts, which needs
// VMware's VDDK. It logs in to the server named by -host through the stand-in server behind
// Vim25Api.VimService and copies disks between the local disk and that server's datastore:
//   -backup DEST VMDK                         copies the disk VMDK to the local file DEST
//   -backup DEST -incremental CHANGEFILE VMDK  copies only the ranges listed in CHANGEFILE
//                                             (lines "\tstart\tlength") into DEST at the same offsets
//   -clone SOURCE VMDK                        copies the local file SOURCE into the datastore at VMDK
// -password given as asterisks is read from psd.txt beside this program. -info, -initex, -thumb and
// -vm are accepted. On success it writes Inc_stat.txt beside this program and exits 0.
using System;
using System.Collections.Generic;
using System.IO;
using Vim25Api;

static class Program
{
    static int Main(string[] args)
    {
        // src/ starts it by a path with backslashes, which Mono does not split into folders.
        string here = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location.Replace('\\', '/'));
        var flags = new Dictionary<string, string>();
        var rest = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-info")
                continue;
            if (args[i].StartsWith("-") && i + 1 < args.Length)
                flags[args[i]] = args[++i];
            else
                rest.Add(args[i]);
        }
        try
        {
            string host, user, password, vmdk = rest.Count > 0 ? rest[rest.Count - 1] : null;
            flags.TryGetValue("-host", out host);
            flags.TryGetValue("-user", out user);
            flags.TryGetValue("-password", out password);
            if (password != null && password.Length > 0 && password.Trim('*').Length == 0)
                password = File.ReadAllText(Path.Combine(here, "psd.txt"));
            var service = new VimService { Url = "https://" + host + "/sdk" };
            service.Login(service.RetrieveServiceContent(ServerState.Mor("ServiceInstance", "ServiceInstance")).sessionManager, user, password, null);
            string disk = new ServerState(service.Url).DatastoreFile(vmdk);
            if (flags.ContainsKey("-clone"))
                File.Copy(flags["-clone"], disk, true);
            else if (flags.ContainsKey("-incremental"))
            {
                using (var from = File.OpenRead(disk))
                using (var to = new FileStream(flags["-backup"], FileMode.OpenOrCreate, FileAccess.Write))
                    foreach (string line in File.ReadAllLines(flags["-incremental"]))
                    {
                        string[] part = line.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (part.Length < 2)
                            continue;
                        var buffer = new byte[long.Parse(part[1])];
                        from.Position = to.Position = long.Parse(part[0]);
                        int n = from.Read(buffer, 0, buffer.Length);
                        to.Write(buffer, 0, n);
                    }
            }
            else if (flags.ContainsKey("-backup"))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(flags["-backup"])));
                File.Copy(disk, flags["-backup"], true);
            }
            else
                throw new ArgumentException("give -backup DEST VMDK or -clone SOURCE VMDK");
            File.WriteAllText(Path.Combine(here, "Inc_stat.txt"), "success\r\n");
            Console.WriteLine("vmdisk: done " + vmdk);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("vmdisk: " + ex.Message);
            return 1;
        }
    }
}
