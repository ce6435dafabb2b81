// Stand-in for Forward.Toolkit: starts a program at logon through the current user's Run key.
using System.Reflection;
using Microsoft.Win32;

namespace Forward.Toolkit.Win32
{
    public static class AutorunManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>Whether the assembly (the entry assembly when none is given) is in the Run key.</summary>
        public static bool IsRegistered(Assembly assembly = null)
        {
            assembly = assembly ?? Assembly.GetEntryAssembly();
            if (assembly == null) return false;
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key?.GetValue(assembly.GetName().Name) != null;
        }

        public static void Register(Assembly assembly)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                key.SetValue(assembly.GetName().Name, "\"" + assembly.Location + "\"");
        }

        public static void UnRegister(Assembly assembly)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                key?.DeleteValue(assembly.GetName().Name, false);
        }
    }
}
