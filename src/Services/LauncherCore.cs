/*
 * Runs the launcher's lifecycle as one shared LauncherState snapshot. The snapshot moves from
 * Initializing to Ready, then through LaunchingGame to GameRunning, or into error statuses.
 * Configuration is loaded through the config manager and games are started through the game
 * manager. Every state write goes through SetState or the conditional TrySetStateIf, which swap
 * the snapshot under one lock and raise StateChanged after releasing it. Game exits arrive from
 * the game manager's GameExited event and can race a launch that is finishing, so the exit
 * handler's status check and the conditional setter keep one profile's outcome from overwriting
 * another's.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LanriNor.Launcher.Interfaces;
using LanriNor.Launcher.Models;

namespace LanriNor.Launcher.Services
{
    /// <summary>
    /// Основной класс управления лаунчером
    /// </summary>
    public class LauncherCore : ILauncherCore
    {
        private readonly IConfigManager _configManager;
        private readonly IUpdateEngine _updateEngine;
        private readonly IGameManager _gameManager;
        private readonly ILogger<LauncherCore> _logger;

        /// <summary>
        /// In this class the state is only ever replaced with a new instance, never mutated, so a
        /// snapshot a caller holds stays consistent.
        /// </summary>
        private LauncherState _currentState;
        /// <summary>
        /// Guards every read and write of _currentState; StateChanged is never invoked while it is
        /// held.
        /// </summary>
        private readonly object _stateLock = new object();
        public LauncherState CurrentState
        {
            get { lock (_stateLock) { return _currentState; } }
            private set { SetState(value); }
        }
        /// <summary>
        /// Raised with the new snapshot, on whichever thread made the change, including the thread
        /// that raises GameExited.
        /// </summary>
        public event Action<LauncherState> StateChanged;

        /// <summary>
        /// Atomically set new state and notify subscribers (outside lock to avoid deadlocks).
        /// </summary>
        private void SetState(LauncherState value)
        {
            // Assigning the same instance again is a no-op with no event. Every caller here builds
            // a fresh LauncherState, so each assignment notifies even when the contents are equal.
            lock (_stateLock) { if (ReferenceEquals(_currentState, value)) return; _currentState = value; }
            StateChanged?.Invoke(value);
        }

        /// <summary>
        /// Compare-and-set that replaces the state only while both status and profile id still
        /// match, and reports whether it did. Example: a game exits during its own launch and
        /// OnGameExited sets Ready; the later GameRunning result then finds Ready, is dropped, and
        /// false is returned.
        /// </summary>
        private bool TrySetStateIf(LauncherStatus expectedStatus, string expectedProfileId, LauncherState newState)
        {
            LauncherState snapToBroadcast;
            lock (_stateLock)
            {
                if (_currentState.Status != expectedStatus) return false;
                // Only transition if the profile id matches, to avoid clobbering a newer session's state.
                if (!string.Equals(_currentState.ProfileId, expectedProfileId, System.StringComparison.Ordinal)) return false;
                _currentState = newState;
                snapToBroadcast = newState;
            }
            StateChanged?.Invoke(snapToBroadcast);
            return true;
        }

        public LauncherCore(
            IConfigManager configManager,
            IUpdateEngine updateEngine,
            IGameManager gameManager,
            ILogger<LauncherCore> logger)
        {
            _configManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
            _updateEngine = updateEngine ?? throw new ArgumentNullException(nameof(updateEngine));
            _gameManager = gameManager ?? throw new ArgumentNullException(nameof(gameManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Starts as None with IsReady false until InitializeAsync succeeds.
            _currentState = new LauncherState { Status = LauncherStatus.None, IsReady = false };

            // Exit notifications from the game manager drive the return to Ready in OnGameExited.
            _gameManager.GameExited += OnGameExited;
        }

        /// <summary>
        /// Initialize launcher
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            try
            {
                _logger.LogInformation("Initializing launcher...");

                CurrentState = new LauncherState
                {
                    Status = LauncherStatus.Initializing,
                    IsReady = false
                };

                // Any exception from loading lands in the catch, leaving the Error state and
                // returning false instead of throwing.
                await _configManager.LoadConfigAsync();

                CurrentState = new LauncherState
                {
                    Status = LauncherStatus.Ready,
                    IsReady = true
                };
                _logger.LogInformation("Launcher initialized successfully");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing launcher");
                CurrentState = new LauncherState
                {
                    Status = LauncherStatus.Error,
                    IsReady = false,
                    ErrorMessage = ex.Message
                };
                return false;
            }
        }

        /// <summary>
        /// Launch game
        /// </summary>
        public async Task<GameLaunchResult> LaunchGameAsync(GameProfile profile, string gameInstallDirectory)
        {
            try
            {
                _logger.LogInformation("Launching game...");

                // Thrown inside the try, so a null profile ends as Error state with a null
                // ProfileId and the UnexpectedError result.
                if (profile == null)
                {
                    throw new ArgumentNullException(nameof(profile));
                }

                // Returns before any state change, so the previous state is kept.
                if (string.IsNullOrWhiteSpace(gameInstallDirectory))
                {
                    _logger.LogError("Game path is not configured");
                    return GameLaunchResult.InvalidInstallation;
                }

                // Tagged with the profile id so OnGameExited and TrySetStateIf can tell which
                // launch this state belongs to.
                CurrentState = new LauncherState
                {
                    Status = LauncherStatus.LaunchingGame,
                    IsReady = false,
                    ProfileId = profile.Id
                };

                var launchResult = await _gameManager.LaunchGameAsync(profile, gameInstallDirectory);
                var isSuccess = launchResult == GameLaunchResult.Success;

                // Success maps to GameRunning with IsReady false, and DotNetRuntimeMissing keeps
                // its own status. Every other result becomes Error with IsReady true and a message
                // embedding the result's name.
                var newState = new LauncherState
                {
                    Status = isSuccess ? LauncherStatus.GameRunning :
                             launchResult == GameLaunchResult.DotNetRuntimeMissing ? LauncherStatus.DotNetRuntimeMissing :
                             LauncherStatus.Error,
                    IsReady = !isSuccess,
                    ErrorMessage = isSuccess ? null : $"Failed to launch game ({launchResult})",
                    ProfileId = profile.Id
                };
                // Its return value is ignored. If the state has moved on, the outcome is not
                // broadcast, but launchResult is still returned to the caller.
                TrySetStateIf(LauncherStatus.LaunchingGame, profile.Id, newState);
                return launchResult;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error launching game");
                // Unconditional, unlike the success path, so it overwrites whatever state is
                // current.
                CurrentState = new LauncherState
                {
                    Status = LauncherStatus.Error,
                    IsReady = true,
                    ErrorMessage = ex.Message,
                    ProfileId = profile?.Id
                };
                return GameLaunchResult.UnexpectedError;
            }
        }

        /// <summary>
        /// Check whether the game is running (any instance)
        /// </summary>
        public bool IsGameRunning(GameProfile profile)
        {
            // A null profile counts as not running rather than being passed to the game manager.
            if (profile == null) return false;
            return _gameManager.IsGameRunning(profile);
        }

        /// <summary>
        /// Check whether any tracked game instance is running
        /// </summary>
        public bool IsAnyTrackedGameRunning()
        {
            return _gameManager.IsAnyTrackedGameRunning();
        }


        private void OnGameExited(string profileId)
        {
            try
            {
                _logger.LogInformation("Game exited (profile {ProfileId}), launcher is ready", profileId);
                // Another profile's launch in progress keeps the state; that launch sets it when it ends.
                var current = CurrentState;
                // Example: while profile A is launching, an exit of B is ignored, but an exit of A
                // resets to Ready. Any exit outside a launch also resets to Ready.
                if (current.Status == LauncherStatus.LaunchingGame && current.ProfileId != profileId) return;
                CurrentState = new LauncherState
                {
                    Status = LauncherStatus.Ready,
                    IsReady = true,
                    ProfileId = profileId
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling game exit");
                // IsReady stays true here, unlike the initialization failure state.
                CurrentState = new LauncherState
                {
                    Status = LauncherStatus.Error,
                    IsReady = true,
                    ErrorMessage = ex.Message,
                    ProfileId = profileId
                };
            }
        }
    }
}
