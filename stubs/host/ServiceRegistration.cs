// Stand-in for the service control manager's registration, which Mono's ServiceInstaller.Install
// does not do: writes or removes the service's key with its ImagePath, as Windows does at install.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;

namespace StandIn
{
    public static class ServiceRegistration
    {
        private const string Services = @"SYSTEM\CurrentControlSet\Services\";

        public static void Install(string exe)
        {
            string imagePath = "\"" + Path.GetFullPath(exe) + "\"";
            foreach (string name in ServiceNames(exe))
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Services + name))
                {
                    key.SetValue("ImagePath", imagePath);
                }
                Console.WriteLine("Installed " + name + ": ImagePath " + imagePath);
            }
        }

        public static void Uninstall(string exe)
        {
            foreach (string name in ServiceNames(exe))
            {
                Registry.LocalMachine.DeleteSubKeyTree(Services + name, false);
                Console.WriteLine("Uninstalled " + name);
            }
        }

        /// <summary>
        /// The ServiceName of each ServiceInstaller held by the exe's own [RunInstaller(true)] installers.
        /// </summary>
        private static IEnumerable<string> ServiceNames(string exe)
        {
            foreach (Type type in Assembly.LoadFrom(exe).GetTypes())
            {
                if (typeof(Installer).IsAssignableFrom(type) && type.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller))
                {
                    foreach (ServiceInstaller installer in ((Installer)Activator.CreateInstance(type)).Installers.OfType<ServiceInstaller>())
                    {
                        yield return installer.ServiceName;
                    }
                }
            }
        }
    }
}
