/*
 * Scene service that registers the root salt, saved-data and connected-server repositories as
 * singletons next to itself, then applies the saved theme once the container starts it. The theme
 * is applied by turning the given value to text and selecting the variation of that name on a
 * serialized UIThemes theme asset.
 */
using Sirenix.Serialization;
using Telbenix.Core;
using UIThemes;
using UnityEngine;
using VContainer;

namespace Telbenix.Root
{
    public sealed class RootRepositoryService : RepositoryServiceBase
    {
        [OdinSerialize] private readonly UIThemes.Theme _theme = null!;
        /// <summary>
        /// Resolved from the IRootSavedDataRepository singleton registered in
        /// InstallBindingsInSceneScope and read in OnStarted.
        /// </summary>
        [Inject] private readonly IRootSavedDataRepository _rootSavedDataRepository = null!;

        public override void InstallBindingsInSceneScope(IContainerBuilder sceneScopeContainerBuilder)
        {
            // The base call keeps this service registered for Initialize and Start; without it
            // OnStarted would never run.
            base.InstallBindingsInSceneScope(sceneScopeContainerBuilder);
            
            sceneScopeContainerBuilder.Register<IRootSaltRepository, RootSaltFileRepository>(Lifetime.Singleton);
            sceneScopeContainerBuilder.Register<IRootSavedDataRepository, RootSavedDataRepository>(Lifetime.Singleton);
            sceneScopeContainerBuilder.Register<IRootConnectedServerRepository, RootConnectedServerRepository>(Lifetime.Singleton);
        }

        public void SetTheme(Theme theme)
        {
            // The argument's ToString text is used as the variation name, so it must match a
            // variation defined on the theme asset.
            _theme.SetActiveVariation(theme.ToString());
        }

        protected override void OnStarted()
        {
            base.OnStarted();
            
            SetTheme(_rootSavedDataRepository.GetSavedData().theme);
        }
    }
}
