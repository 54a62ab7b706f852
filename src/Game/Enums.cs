/*
 * Enumerations for game launching: kinds of launch failure, types of client setting values, and
 * outcomes of the chat-tabs fix.
 */
namespace Launcher.Core.Game {
    public enum GameLaunchErrorKind {
        ExeNotFound,
        InvalidLogin,
        StartFailed,
        ElevationCancelled
    }

    public enum ClientSettingKind {
        Bool,
        Int,
        Float
    }

    /// <summary>Resultado de <see cref="ChatTabsFix.Apply"/>.</summary>
    public enum ChatTabsFixState {
        NoFile,
        NoSection,
        Custom,
        Removed,
        Error
    }
}
