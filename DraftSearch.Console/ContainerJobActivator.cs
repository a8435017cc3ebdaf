/*
 * Lets Hangfire obtain job objects from the application's IServiceProvider. Each job scope
 * resolves its services through the activator and keeps every disposable instance it resolved in a
 * list of its own.
 */
using System;
using System.Collections.Generic;
using Hangfire;

namespace DraftSearch.Console
{
    public class ContainerJobActivator : JobActivator
    {
        private readonly IServiceProvider _serviceProvider;
        
        public ContainerJobActivator(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public override object ActivateJob(Type type)
        { 
            // IServiceProvider.GetService returns null for a type that is not registered, so job
            // types must be registered in the container to be resolved.
            return _serviceProvider.GetService(type);
        }

        public override JobActivatorScope BeginScope(JobActivatorContext context)
        { 
            return new SimpleJobActivatorScope(this);
        }
    }

    class SimpleJobActivatorScope : JobActivatorScope
    {
        private readonly JobActivator _activator;
        /// <summary>
        /// Collects every IDisposable instance returned by Resolve during this scope's lifetime.
        /// </summary>
        private readonly List<IDisposable> _disposables = new List<IDisposable>();

        public SimpleJobActivatorScope(JobActivator activator)
        {
            _activator = activator ?? throw new ArgumentNullException(nameof(activator));
        }

        public override object Resolve(Type type)
        {
            var service = _activator.ActivateJob(type);
            // Only disposable services are tracked; all other services are returned unchanged.
            if (service is IDisposable disposable)
            { 
                _disposables.Add(disposable);
            }
            return service;
        }

        public override void DisposeScope()
        { 
            foreach (var disposable in _disposables)
            { 
            }
        }
    }
}
