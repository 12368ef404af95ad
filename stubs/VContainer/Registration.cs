// Stand-in for VContainer's registration API: Lifetime, [Inject], IContainerBuilder, RegistrationBuilder.
using System;
using System.Collections.Generic;

namespace VContainer
{
    public enum Lifetime
    {
        Transient,
        Singleton,
        Scoped
    }

    /// <summary>Marks a field (or constructor) the container fills.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Constructor)]
    public sealed partial class InjectAttribute : Attribute
    {
    }

    public partial class VContainerException : Exception
    {
        public readonly Type InvalidType;

        public VContainerException(Type invalidType, string message) : base(message)
        {
            InvalidType = invalidType;
        }
    }

    /// <summary>
    /// One registration: what to hand out (a given instance, a factory, or a type the container builds),
    /// under which service types, and how long the made object lives.
    /// </summary>
    public partial class RegistrationBuilder
    {
        internal readonly Type ImplementationType;
        internal readonly Lifetime Lifetime;
        internal readonly object Instance;
        internal readonly Func<IObjectResolver, object> Factory;
        internal readonly List<Type> ServiceTypes = new();

        internal RegistrationBuilder(Type implementationType, Lifetime lifetime, object instance, Func<IObjectResolver, object> factory)
        {
            ImplementationType = implementationType;
            Lifetime = lifetime;
            Instance = instance;
            Factory = factory;
        }

        public RegistrationBuilder As<T>() => As(typeof(T));

        internal RegistrationBuilder As(Type serviceType)
        {
            if (!serviceType.IsAssignableFrom(ImplementationType))
            {
                throw new VContainerException(serviceType, $"{ImplementationType} is not assignable to {serviceType}");
            }

            if (!ServiceTypes.Contains(serviceType))
            {
                ServiceTypes.Add(serviceType);
            }
            return this;
        }

        internal RegistrationBuilder AsImplementedInterfaces()
        {
            foreach (var serviceType in ImplementationType.GetInterfaces())
            {
                As(serviceType);
            }
            return this;
        }
    }

    public interface IContainerBuilder
    {
        /// <summary>Registers the instance under <paramref name="type"/>; As&lt;T&gt;() adds more service types.</summary>
        RegistrationBuilder RegisterInstance(object instance, Type type);

        RegistrationBuilder RegisterInstance<T>(T instance);

        /// <summary>Registers a type the container builds (constructor and [Inject] fields) under TInterface.</summary>
        RegistrationBuilder Register<TInterface, TImplement>(Lifetime lifetime) where TImplement : TInterface;

        /// <summary>Adds a registration made by an extension (entry points).</summary>
        RegistrationBuilder Register(RegistrationBuilder registrationBuilder);

        /// <summary>Runs when the built container is disposed, in the order registered.</summary>
        void RegisterDisposeCallback(Action<IObjectResolver> callback);
    }

    public partial class ContainerBuilder : IContainerBuilder
    {
        internal readonly List<RegistrationBuilder> Registrations = new();
        internal readonly List<Action<IObjectResolver>> DisposeCallbacks = new();

        public RegistrationBuilder RegisterInstance(object instance, Type type)
        {
            return Register(new RegistrationBuilder(instance.GetType(), Lifetime.Singleton, instance, null)).As(type);
        }

        public RegistrationBuilder RegisterInstance<T>(T instance) => RegisterInstance(instance, typeof(T));

        public RegistrationBuilder Register<TInterface, TImplement>(Lifetime lifetime) where TImplement : TInterface
        {
            return Register(new RegistrationBuilder(typeof(TImplement), lifetime, null, null)).As<TInterface>();
        }

        public RegistrationBuilder Register(RegistrationBuilder registrationBuilder)
        {
            Registrations.Add(registrationBuilder);
            return registrationBuilder;
        }

        public void RegisterDisposeCallback(Action<IObjectResolver> callback)
        {
            DisposeCallbacks.Add(callback);
        }

        public IObjectResolver Build(IObjectResolver parent = null)
        {
            return new ScopedContainer(parent as ScopedContainer, Registrations, DisposeCallbacks);
        }
    }
}
