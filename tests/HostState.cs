using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;

namespace VHostSystem.Tests
{
    /// <summary>
    /// Each test keeps the stand-ins' state in its own HOST_STATE_DIR, so that it starts from the
    /// host as the seed sets it up.
    /// </summary>
    public abstract class HostState : IDisposable
    {
        protected readonly string StateDir = Path.Combine(Path.GetTempPath(), "vhost-tests", Guid.NewGuid().ToString("N"));

        protected HostState()
        {
            Directory.CreateDirectory(StateDir);
            Environment.SetEnvironmentVariable("HOST_STATE_DIR", StateDir);
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("HOST_STATE_DIR", null);
            Directory.Delete(StateDir, true);
        }

        /// <summary>
        /// Runs the action in a working folder whose inetsrv/InetMgr.exe has file version 6.0, the
        /// marker of IIS 6 (the output folder's marks IIS 7.5).
        /// </summary>
        protected static void onIIS6(Action action)
        {
            string folder = Path.Combine(Path.GetTempPath(), "vhost-tests", "iis6");
            string marker = Path.Combine(folder, "inetsrv", "InetMgr.exe");
            if (!File.Exists(marker))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(marker));
                CompilerParameters options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = marker };
                CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                    "[assembly: System.Reflection.AssemblyFileVersion(\"6.0.3790.3959\")] static class InetMgr { static void Main() { } }");
                if (built.Errors.HasErrors)
                    throw new Exception(built.Errors[0].ToString());
            }
            string working = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try { action(); }
            finally { Directory.SetCurrentDirectory(working); }
        }
    }
}
