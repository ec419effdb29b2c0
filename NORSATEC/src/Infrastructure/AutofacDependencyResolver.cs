/*
 * Adapts an Autofac lifetime scope to Web API. The root wraps the built container, and BeginScope
 * gives each request a child scope whose disposal also disposes what it resolved.
 */
using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;
using Autofac;

namespace NORSATEC.Infrastructure
{
    /// <summary>
    /// Hands Web API the Autofac container; each request gets its own lifetime scope.
    /// </summary>
    public class AutofacDependencyResolver : IDependencyResolver
    {
        private readonly ILifetimeScope scope;

        public AutofacDependencyResolver(ILifetimeScope scope)
        {
            this.scope = scope;
        }

        /// <summary>
        /// ResolveOptional gives null for an unregistered type, and Web API answers that by using
        /// its own default.
        /// </summary>
        public object GetService(Type serviceType) => scope.ResolveOptional(serviceType);

        public IEnumerable<object> GetServices(Type serviceType) =>
            (IEnumerable<object>)scope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType));

        public IDependencyScope BeginScope() => new AutofacDependencyResolver(scope.BeginLifetimeScope());

        public void Dispose() => scope.Dispose();
    }
}
