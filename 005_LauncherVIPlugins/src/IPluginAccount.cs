using System.Net.Http;

namespace LauncherVI.Plugins;

/// <summary>The signed-in account identity. A plugin only reads it.</summary>
public interface IPluginAccount
{
    /// <summary>True while the current session is signed in.</summary>
    bool SignedIn { get; }

    /// <summary>Display name. Empty when signed out.</summary>
    string DisplayName { get; }

    /// <summary>Avatar URL. Empty when signed out or when the account has none.</summary>
    string AvatarUrl { get; }

    /// <summary>The badge id for this user, empty without a badge.</summary>
    string BadgeId { get; }

    /// <summary>A disposable client authorized for the current account. Null when signed out.</summary>
    HttpClient? CreateAuthorizedClient();

    /// <summary>Fired when name, avatar, badge or sign-in state changes.</summary>
    event EventHandler Changed;
}
