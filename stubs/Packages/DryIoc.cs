// Stand-in for the DryIoc package (not served here): a small dependency-injection container with
// only the members the app's Ioc class calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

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
        public static readonly IReuse Singleton = new ReuseKind("Singleton");

        /// <summary>A new instance on every resolve.</summary>
        public static readonly IReuse Transient = new ReuseKind("Transient");

        private sealed class ReuseKind : IReuse
        {
            private readonly string _name;

            public ReuseKind(string name)
            {
                _name = name;
            }

            public override string ToString() => _name;
        }
    }

    public interface IResolver
    {
        object Resolve(Type serviceType);

        T Resolve<T>();
    }

    /// <summary>
    /// Thrown when a service cannot be resolved or built.
    /// </summary>
    public class ContainerException : InvalidOperationException
    {
        public ContainerException(string message) : base(message)
        {
        }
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

        // One lock guards the registrations and the making of singletons. It is re-entrant, so a
        // singleton whose constructor resolves other services does not block itself.
        private readonly object _sync = new object();
        private readonly Dictionary<Type, Registration> _registrations = new Dictionary<Type, Registration>();

        // Services being built on this thread, to report a dependency cycle instead of
        // overflowing the stack.
        [ThreadStatic]
        private static List<Type> _building;

        public bool IsRegistered<T>()
        {
            lock (_sync)
            {
                return _registrations.ContainsKey(typeof(T));
            }
        }

        public void Register<TService, TImplementation>(IReuse reuse) where TImplementation : TService
        {
            var implementationType = typeof(TImplementation);
            Add(typeof(TService), r => Construct(implementationType), reuse);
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
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }
            Add(typeof(T), r => factory(r), reuse);
        }

        /// <summary>
        /// Registers an existing object under its runtime type, replacing any earlier
        /// registration of that type.
        /// </summary>
        public void UseInstance(object instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException(nameof(instance));
            }
            var registration = new Registration
            {
                Factory = r => instance,
                Reuse = Reuse.Singleton,
                HasInstance = true,
                Instance = instance,
            };
            lock (_sync)
            {
                _registrations[instance.GetType()] = registration;
            }
        }

        public T Resolve<T>()
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type serviceType)
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException(nameof(serviceType));
            }

            Registration registration;
            lock (_sync)
            {
                if (!_registrations.TryGetValue(serviceType, out registration))
                {
                    throw new ContainerException($"Unable to resolve {serviceType.FullName}: it is not registered in the container.");
                }
                if (registration.Reuse == Reuse.Singleton)
                {
                    if (!registration.HasInstance)
                    {
                        registration.Instance = Create(serviceType, registration);
                        registration.HasInstance = true;
                    }
                    return registration.Instance;
                }
            }
            return Create(serviceType, registration);
        }

        private void Add(Type serviceType, Func<IResolver, object> factory, IReuse reuse)
        {
            var registration = new Registration
            {
                Factory = factory,
                Reuse = reuse ?? Reuse.Transient,
            };
            lock (_sync)
            {
                // A later registration replaces the earlier one (and its singleton, if made).
                _registrations[serviceType] = registration;
            }
        }

        private object Create(Type serviceType, Registration registration)
        {
            if (_building == null)
            {
                _building = new List<Type>();
            }
            if (_building.Contains(serviceType))
            {
                var chain = string.Join(" -> ", _building.Concat(new[] { serviceType }).Select(t => t.Name));
                throw new ContainerException($"Unable to resolve {serviceType.FullName}: dependency cycle {chain}.");
            }

            _building.Add(serviceType);
            try
            {
                return registration.Factory(this);
            }
            finally
            {
                _building.RemoveAt(_building.Count - 1);
            }
        }

        /// <summary>
        /// Builds the type through the public constructor with the most parameters that can all
        /// be resolved (a parameter with a default value may also be left to its default).
        /// </summary>
        private object Construct(Type type)
        {
            var info = type.GetTypeInfo();
            if (info.IsAbstract || info.IsInterface)
            {
                throw new ContainerException($"Unable to build {type.FullName}: it is abstract or an interface.");
            }

            var constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                .OrderByDescending(c => c.GetParameters().Length)
                .ToList();
            if (constructors.Count == 0)
            {
                throw new ContainerException($"Unable to build {type.FullName}: it has no public constructor.");
            }

            ParameterInfo missing = null;
            foreach (var constructor in constructors)
            {
                var parameters = constructor.GetParameters();
                var unresolvable = parameters.FirstOrDefault(p => !CanSupply(p));
                if (unresolvable != null)
                {
                    missing = missing ?? unresolvable;
                    continue;
                }

                var arguments = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    arguments[i] = IsRegistered(parameters[i].ParameterType)
                        ? Resolve(parameters[i].ParameterType)
                        : parameters[i].DefaultValue;
                }
                try
                {
                    return constructor.Invoke(arguments);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    // The constructor's own exception goes to the caller unchanged.
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            }

            throw new ContainerException($"Unable to build {type.FullName}: parameter '{missing.Name}' of type {missing.ParameterType.FullName} is not registered in the container.");
        }

        private bool CanSupply(ParameterInfo parameter)
        {
            return IsRegistered(parameter.ParameterType) || parameter.HasDefaultValue;
        }

        private bool IsRegistered(Type type)
        {
            lock (_sync)
            {
                return _registrations.ContainsKey(type);
            }
        }
    }
}
