/*
 * Keeps the selected game profile, starting from GameProfileRegistry.PelbelixGG, and announces
 * each change through ProfileChanged. SelectProfile resolves the id through the registry. If that
 * gives a different instance, the instance becomes CurrentProfile, saving its id into the config
 * is started without awaiting, and subscribers are told at once.
 */
using Microsoft.Extensions.Logging;
using LanriNor.Launcher.Interfaces;
using LanriNor.Launcher.Models;

namespace LanriNor.Launcher.Services;

public class GameProfileService : IGameProfileService
{
    private readonly IConfigManager _configManager;
    private readonly ILogger<GameProfileService> _logger;

    public GameProfileService(IConfigManager configManager, ILogger<GameProfileService> logger)
    {
        _configManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public GameProfile CurrentProfile { get; private set; } = GameProfileRegistry.PelbelixGG;

    public event EventHandler<GameProfile>? ProfileChanged;

    public void SelectProfile(string profileId)
    {
        var profile = GameProfileRegistry.GetById(profileId);
        // Profiles are compared by reference, so selecting the current profile again neither saves
        // nor raises the event.
        if (ReferenceEquals(profile, CurrentProfile))
            return;

        CurrentProfile = profile;
        _ = SaveSelectionAsync(profile.Id);
        ProfileChanged?.Invoke(this, profile);
    }

    private async Task SaveSelectionAsync(string profileId)
    {
        try
        {
            await _configManager.MutateAndSaveConfigAsync(c => c.SelectedGameId = profileId);
        }
        catch (Exception ex)
        {
            // Before LoadConfigAsync has run there is nothing to save into.
            _logger.LogWarning(ex, "Selected game {ProfileId} was not saved", profileId);
        }
    }
}
