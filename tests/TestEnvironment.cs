using System;
using System.IO;
namespace Installer.Tests
{
    /// <summary>
    /// What the setup program's machine gives the libraries: a registry of the tests' own (Mono
    /// reads MONO_REGISTRY_PATH on first use), the Msiexec.exe stand-in in the current directory
    /// (the only place where Mono starts a bare "Msiexec.exe" from; it is built into the tests'
    /// folder), and a scratch folder.
    /// </summary>
    public abstract class TestEnvironment : IDisposable
    {
        static TestEnvironment()
        {
            string registry = Path.Combine(Path.GetTempPath(), "installer-tests-registry-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(registry);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        protected readonly string Scratch = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));

        protected TestEnvironment()
        {
            Directory.CreateDirectory(Scratch);
        }

        public void Dispose()
        {
            Directory.Delete(Scratch, true);
        }
    }
}
