namespace ValheimNavigator;

using UnityEngine;

/// <summary>One tab of the panel. It knows its own buttons, and is only built
/// the first time it is shown, so nothing is created the user never opens.</summary>
internal abstract class Page
{
    internal GameObject Root;
    /// <summary>
    /// Set by the panel right after Build, so a page is built at most once.
    /// </summary>
    internal bool Built;

    internal abstract string Title { get; }
    internal abstract void Build(Transform parent);
    internal abstract void Show();
    internal virtual void Frame() { }
}
