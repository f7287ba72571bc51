using Autofac;
using DalviRel.A.ViewModels;
using DalviRel.A.Views;
using DalviRel.I.Interfaces;
using MYLibrary.Bindings;
using MYLibrary.Bindings.Interfaces;
using MYLibrary.ClassFeatures;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Waf.Applications;

namespace DalviRel.A
{
    /// <summary>
    /// Composition root over one Autofac container. All members share the static scope, and Start
    /// builds the container only while that scope is still null.
    /// </summary>
    public static class BootStrapper
    {
        /// <summary>
        /// Null until Start finishes; the Resolve methods throw while it is null.
        /// </summary>
        public static ILifetimeScope _rootScope;
        private static IMainWindowViewModel _mainViewModel;

        public static IMainWindowViewModel RootVisual
        {
            get
            {
                // Starting here passes the executing assembly, which Start already holds, so no
                // extra assembly is scanned.
                if (_rootScope == null)
                    Start(Assembly.GetExecutingAssembly());
                if (_mainViewModel == null)
                {
                    // Cached after the first call. The registration is single-instance as well, so
                    // both routes yield the same object.
                    _mainViewModel = _rootScope.Resolve<IMainWindowViewModel>();
                }

                return _mainViewModel;
            }
        }

        /// <summary>
        /// Lists top-level files only, so subfolders of these plugin folders are not searched, and
        /// a missing folder is skipped. The extension test ignores case, so "x.Dll" counts.
        /// </summary>
        public static List<string> GatherAllDlls()
        {
            List<string> fileList = new List<string>();
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string motionPlugin = Path.Combine(baseDir, $@"Plugins\Device\Motion");
            string devicePlugin = Path.Combine(baseDir, $@"Plugins\Device\Function");
            string dataprocess = Path.Combine(baseDir, $@"Plugins\DataProcess");

            string[] targetDirectory = { baseDir, motionPlugin, devicePlugin, dataprocess };
            foreach (string dir in targetDirectory)
            {
                if (Directory.Exists(dir))
                {
                    string[] allFiles = Directory.GetFiles(dir);

                    foreach (string file in allFiles)
                        if (file.ToUpper().EndsWith(".DLL"))
                            fileList.Add(file);
                }
            }


            return fileList;
        }

        public static void Start(Assembly assemblyP)
        {
            // A later call returns here, so the assembly it passes is never scanned.
            if (_rootScope != null)
                return;

            var builder = new ContainerBuilder();
            var assemblyA = Assembly.GetExecutingAssembly();


            List<Assembly> assemblies = new List<Assembly> { assemblyA };
            if (!assemblies.Contains(assemblyP)) // the default start hands in the executing assembly again
                assemblies.Add(assemblyP);
            List<string> allFileList = GatherAllDlls();
            foreach (string file in allFileList)
            {
                Assembly assemblyTemp;
                try
                {
                    // Load failures other than a bad image are not caught, and they end Start
                    // before the container is built.
                    assemblyTemp = Assembly.LoadFrom(file);
                }
                catch (BadImageFormatException) // a native DLL holds no types to register
                {
                    continue;
                }
                if (!assemblies.Contains(assemblyTemp)) // the same assembly in two folders is loaded once
                    assemblies.Add(assemblyTemp);
            }


            //Register main window and its view model
            builder.RegisterAssemblyTypes(assemblies.ToArray())
                .Where(t => typeof(IMainWindow).IsAssignableFrom(t) && !typeof(IMockView).IsAssignableFrom(t))
                .AsImplementedInterfaces()
                .SingleInstance();

            // Single-instance so RootVisual and any injected consumer share one main view model.
            builder.RegisterAssemblyTypes(assemblies.ToArray())
                .Where(t => typeof(IMainWindowViewModel).IsAssignableFrom(t) && !typeof(IMockViewModel).IsAssignableFrom(t))
                .AsImplementedInterfaces()
                .SingleInstance();

            //Register views(IView). Skip special core view (IMainWindow) and blendability views(IMockView).
            builder.RegisterAssemblyTypes(assemblies.ToArray())
                .Where(t => typeof(IView).IsAssignableFrom(t) && !typeof(IMainWindow).IsAssignableFrom(t) && !typeof(IMockView).IsAssignableFrom(t))
                .AsImplementedInterfaces();

            //Register ViewModel for isolated views (IViewModel).
            //Skip special core IMainWindowViewModel and also all blendability view models(IMockViewModel).
            builder.RegisterAssemblyTypes(assemblies.ToArray())
                .Where(t => t.Name.EndsWith("ViewModel") && !typeof(IMainWindowViewModel).IsAssignableFrom(t)
                        && !typeof(IMockViewModel).IsAssignableFrom(t) && !typeof(ISingleton).IsAssignableFrom(t))
                .AsImplementedInterfaces();

            //Register singleton ViewModel that will be used in isolated views (IViewModel).
            builder.RegisterAssemblyTypes(assemblies.ToArray())
                .Where(t => t.Name.EndsWith("ViewModel") && !typeof(IMainWindowViewModel).IsAssignableFrom(t)
                        && !typeof(IMockViewModel).IsAssignableFrom(t) && typeof(ISingleton).IsAssignableFrom(t))
                .AsImplementedInterfaces()
                .SingleInstance();

            // Plugins keep Autofac's default lifetime: every resolve, and every injected
            // collection, gets a new instance.
            builder.RegisterAssemblyTypes(assemblies.ToArray())
                .Where(t => typeof(IPlugin).IsAssignableFrom(t))
                .AsImplementedInterfaces();

            // Devices also marked ISingleton are shared. The next rule gives every other device a
            // new instance per resolve.
            builder.RegisterAssemblyTypes(assemblies.ToArray())
                .Where(t => typeof(DalviRel.Interfaces.IDevice).IsAssignableFrom(t) && typeof(ISingleton).IsAssignableFrom(t))
                .AsImplementedInterfaces()
                .SingleInstance();

            
            builder.RegisterAssemblyTypes(assemblies.ToArray())
                .Where(t => typeof(DalviRel.Interfaces.IDevice).IsAssignableFrom(t) && !typeof(ISingleton).IsAssignableFrom(t))
                .AsImplementedInterfaces();


            // Register all types ending with Service as singleton
            builder.RegisterAssemblyTypes(assemblies.ToArray())
                .Where(t => t.Name.EndsWith("Service"))
                .AsImplementedInterfaces()
                .SingleInstance();


            // Assigned only after Build succeeds, so a throw leaves the scope null and RootVisual
            // tries again. A type caught by an earlier rule whose name ends in Service is
            // registered a second time by the last rule, and Autofac resolves the last
            // registration, so that type is served as a single instance.
            _rootScope = builder.Build();
        }

        public static void Stop()
        {
            // Disposes every instance the container created. The field stays set, so a later Start
            // returns at once.
            _rootScope.Dispose();
        }

        public static T Resolve<T>()
        {
            // Unlike RootVisual, this never starts the container on demand.
            if (_rootScope == null)
            {
                throw new Exception("Bootstrapper hasn't been started!");
            }
            return _rootScope.Resolve<T>();
        }

        public static T Resolve<T>(Autofac.Core.Parameter[] parameters)
        {
            if (_rootScope == null)
            {
                throw new Exception("Bootstrapper hasn't been started!");
            }
            return _rootScope.Resolve<T>(parameters);
        }

        /// <summary>
        /// For a type known only at run time.
        /// </summary>
        public static object Resolve(Type registeredType)
        {
            if (_rootScope == null)
            {
                throw new Exception("Bootstrapper hasn't been started!");
            }
            return _rootScope.Resolve(registeredType);
        }
    }
}
