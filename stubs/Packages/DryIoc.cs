// Stand-in for the DryIoc package (not served here): a small dependency-injection container with
// only the members the app's Ioc class calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DryIoc
{
    /// <summary>
    /// Says how long a resolved instance lives: see <see cref="Reuse"/>.
    /// </summary>
    public interface IReuse
    {
    }

    public static class Reuse
    {
        /// <summary>One instance per container, made on first resolve.</summary>
        public static readonly IReuse Singleton = new Kind();

        /// <summary>A new instance on every resolve.</summary>
        public static readonly IReuse Transient = new Kind();

        private sealed class Kind : IReuse
        {
        }
    }

    /// <summary>What a registered factory is handed.</summary>
    public interface IResolver
    {
    }

    public class Container : IResolver
    {
        private sealed class Registration
        {
            public Func<IResolver, object> Factory;
            public IReuse Reuse;
            public bool HasInstance;
            public object Instance;
        }

        // The lock also guards the making of singletons. It is re-entrant, so a singleton whose
        // constructor resolves other services does not block itself.
        private readonly Dictionary<Type, Registration> _registrations = new Dictionary<Type, Registration>();

        public bool IsRegistered<T>()
        {
            lock (_registrations)
            {
                return _registrations.ContainsKey(typeof(T));
            }
        }

        public void Register<TService, TImplementation>(IReuse reuse) where TImplementation : TService
        {
            Add(typeof(TService), r => Construct(typeof(TImplementation)), reuse);
        }

        public void Register<T>(IReuse reuse)
        {
            Register<T, T>(reuse);
        }

        public void Register<T>()
        {
            Register<T, T>(Reuse.Transient);
        }

        public void RegisterDelegate<T>(Func<IResolver, T> factory, IReuse reuse)
        {
            Add(typeof(T), r => factory(r), reuse);
        }

        /// <summary>
        /// Registers an existing object under the type given, replacing any earlier
        /// registration of that type.
        /// </summary>
        public void UseInstance(Type serviceType, object instance)
        {
            lock (_registrations)
            {
                _registrations[serviceType] = new Registration { Reuse = Reuse.Singleton, HasInstance = true, Instance = instance };
            }
        }

        public T Resolve<T>()
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type serviceType)
        {
            Registration registration;
            lock (_registrations)
            {
                registration = _registrations[serviceType];
                if (registration.Reuse == Reuse.Singleton)
                {
                    if (!registration.HasInstance)
                    {
                        registration.Instance = registration.Factory(this);
                        registration.HasInstance = true;
                    }
                    return registration.Instance;
                }
            }
            return registration.Factory(this);
        }

        private void Add(Type serviceType, Func<IResolver, object> factory, IReuse reuse)
        {
            lock (_registrations)
            {
                // A later registration replaces the earlier one (and its singleton, if made).
                _registrations[serviceType] = new Registration { Factory = factory, Reuse = reuse };
            }
        }

        /// <summary>
        /// Builds the type through its public constructor with the most parameters, each resolved
        /// from the container.
        /// </summary>
        private object Construct(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }
    }
}
