// Stand-in for VContainer.Unity: LifetimeScope (builds its container in Awake, injects its scene objects,
// dispatches entry points, disposes on destroy), IInitializable/IStartable and RegisterEntryPoint.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VContainer.Unity
{
    public interface IInitializable
    {
        void Initialize();
    }

    public interface IStartable
    {
        void Start();
    }

    public static partial class ContainerBuilderUnityExtensions
    {
        /// <summary>Registered under the interfaces T implements, not under T itself.</summary>
        public static RegistrationBuilder RegisterEntryPoint<T>(this IContainerBuilder builder, Func<IObjectResolver, T> implementationConfiguration, Lifetime lifetime)
        {
            return builder.Register(new RegistrationBuilder(typeof(T), lifetime, null, resolver => implementationConfiguration(resolver)))
                .AsImplementedInterfaces();
        }
    }

    public partial class LifetimeScope : MonoBehaviour, IDisposable
    {
        /// <summary>Every MonoBehaviour on these objects and their children (inactive ones too) is injected after the build.</summary>
        protected List<GameObject> autoInjectGameObjects = new();

        public IObjectResolver Container { get; private set; }

        protected virtual void Awake()
        {
            Build();
        }

        protected virtual void OnDestroy()
        {
            Dispose();
        }

        protected virtual void Configure(IContainerBuilder builder)
        {
        }

        /// <summary>Null leaves the scope without a parent.</summary>
        protected virtual LifetimeScope FindParent() => null;

        public void Build()
        {
            var parent = FindParent();

            var builder = new ContainerBuilder();
            builder.RegisterInstance(this, typeof(LifetimeScope)).As(GetType());
            Configure(builder);
            var container = (ScopedContainer)builder.Build(parent != null ? parent.Container : null);
            Container = container;

            AutoInjectAll();

            foreach (var initializable in container.ResolveLocalAll<IInitializable>())
            {
                try
                {
                    initializable.Initialize();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }

            var startables = container.ResolveLocalAll<IStartable>();
            if (startables.Count > 0)
            {
                StartQueue.Enqueue(this, container, startables);
            }
        }

        /// <summary>IStartable.Start runs as the next frame starts (VContainer's Startup timing), before Update.</summary>
        private static class StartQueue
        {
            private static readonly List<(LifetimeScope scope, IObjectResolver container, List<IStartable> startables)> s_pending = new();

            static StartQueue()
            {
                Engine.FrameStarted += Run;
                Engine.Resetting += s_pending.Clear;
            }

            internal static void Enqueue(LifetimeScope scope, IObjectResolver container, List<IStartable> startables)
            {
                s_pending.Add((scope, container, startables));
            }

            private static void Run()
            {
                var due = s_pending.ToArray();
                s_pending.Clear();
                foreach (var (scope, container, startables) in due)
                {
                    foreach (var startable in startables)
                    {
                        // A scope disposed before its start frame starts nothing more.
                        if (scope.Container != container)
                        {
                            break;
                        }

                        try
                        {
                            startable.Start();
                        }
                        catch (Exception exception)
                        {
                            Debug.LogException(exception);
                        }
                    }
                }
            }
        }

        private void AutoInjectAll()
        {
            foreach (var target in autoInjectGameObjects)
            {
                if (target == null)
                {
                    continue;
                }

                foreach (var component in target.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    Container.Inject(component);
                }
            }
        }

        public void Dispose()
        {
            var container = Container;
            Container = null;
            container?.Dispose();
        }
    }
}
