/*
 * Loads extension services from assemblies in the entry assembly's folder, as listed in a settings
 * dictionary. For each entry it creates the named type, casts it to IGenericExtensionService,
 * calls Setup and then Start, and stores it under the entry's key. A failure at any step skips
 * that entry silently and leaves the others running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using ALDANIX.Business;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace LabWebPortalCore.Managers
{
    public class ServiceExtensionManager
    {
        CoreSettings AldanixSettings { get; set; }
        IServiceProvider Services { get; set; }
        /// <summary>
        /// Holds only the extensions that loaded and started.
        /// </summary>
        private Dictionary<string, IGenericExtensionService> Extensions { get; } = new Dictionary<string, IGenericExtensionService>();
        private Dictionary<string, GenericExtensionServiceSettings> ExtensionsInfoList { get; set; }

        public void Setup(Dictionary<string, GenericExtensionServiceSettings> extensions, CoreSettings settings, IServiceProvider services)
        {
            AldanixSettings = settings;
            Services = services;
            ExtensionsInfoList = extensions;

            this.Startup();
        }

        private void Startup()
        {
            if(ExtensionsInfoList == null)
            {
                return;
            }

            foreach(var info in ExtensionsInfoList)
            {
                try
                {
                    
                    // If LoadDLL returns null, the Setup call below throws a
                    // NullReferenceException. If the type does not implement the interface, the
                    // cast throws. Either way the catch skips the entry.
                    var ext = (IGenericExtensionService)LoadDLL(info.Value.DLLFileName, info.Value.Namespace);

                    ext.Setup(AldanixSettings, Services);

                    ext.Start();

                    Extensions.Add(info.Key, ext);

                }
                catch(Exception)
                {
                }
            }
        }

        /// <summary>
        /// Loads into the default context, so loaded assemblies stay for the life of the process.
        /// Here ns is passed as the full type name and matched ignoring case. CreateInstance
        /// returns null when no such type exists.
        /// </summary>
        private object LoadDLL(string filename, string ns)
        {
            try
            {

                // A null file name yields the bare folder path, which fails to load and returns
                // null.
                var dllPath = Path.Combine(AppPath, filename ?? "");
                var context = AssemblyLoadContext.Default;
                Assembly lib = context.LoadFromAssemblyPath(dllPath);
                return lib.CreateInstance(ns, true);
            }
            catch(Exception)
            {
                return null;
            }
        }



        /// <summary>
        /// Gives an absolute folder path, which LoadFromAssemblyPath requires.
        /// </summary>
        static private string AppPath
        {
            get
            {
                return Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            }
        }


    }
}
