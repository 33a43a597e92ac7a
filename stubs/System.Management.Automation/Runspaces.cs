// Stand-in for Windows PowerShell 5 (System.Management.Automation), which no package runs under
// Mono. It holds only the members that getThumbprint calls. It runs no script: every Invoke
// returns an empty result, so the thumbprint that getThumbprint reads back is empty.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation
{
    public class PSObject
    {
    }
}

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create() { return new RunspaceConfiguration(); }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration configuration) { return new Runspace(); }
    }

    public class Runspace
    {
        public void Open() { }
        public void Close() { }
        public Pipeline CreatePipeline() { return new Pipeline(); }
    }

    public class RunspaceInvoke
    {
        public RunspaceInvoke(Runspace runspace) { }
        public Collection<PSObject> Invoke(string script) { return new Collection<PSObject>(); }
    }

    public class Command
    {
        public Command(string command) { }
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();
    }

    public class Pipeline
    {
        public List<Command> Commands { get; } = new List<Command>();
        public Collection<PSObject> Invoke() { return new Collection<PSObject>(); }
    }
}
