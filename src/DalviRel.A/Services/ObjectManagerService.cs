using Autofac.Core;
using DalviRel.I.Services.AppServices;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace DalviRel.A.Services
{
    /// <summary>
    /// <remarks>
    /// The service register should be performed in main startup window thread, becaused the window have the dispatcher to register<br/>
    /// and ICommandManagerService uses the shell thread messaging to implement parrallel command execution with UI refreshing.<br/> 
    /// So other factor object not inherit DispatchObject should not be instanced in other logic thread. otherwise await/async will be not work normally.  <br/>
    /// </remarks>
    /// <reference>
    /// https://stackoverflow.com/questions/27058924/autofac-and-the-await-async-workflow<br/>
    /// </reference>
    /// </summary>
    public sealed class ObjectManagerService : IObjectManagerService
    {
        private CompositeDisposable disposables = new CompositeDisposable();
        public ObjectManagerService() { }

        /// <summary>
        /// Always the same CompositeDisposable instance; items callers add stay in it until someone
        /// disposes it.
        /// </summary>
        public CompositeDisposable Disposables => disposables;

        /// <summary>
        /// Every overload forwards to the static BootStrapper, so this service keeps no container
        /// of its own and resolves whatever BootStrapper was set up with.
        /// </summary>
        public T Resolve<T>()
        {
            return BootStrapper.Resolve<T>();
        }

        public T Resolve<T>(Autofac.Core.Parameter[] parameters)
        {
            return BootStrapper.Resolve<T>(parameters);
        }

        public  object Resolve(Type resigteredType)
        {
            return BootStrapper.Resolve(resigteredType);
        }
    }
}
