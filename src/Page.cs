using UnityEngine;

namespace ValheimNavigator
{
    // One of the panel's tabs. Each builds its own part of the UI the first time it's shown.
    internal abstract class Page
    {
        /// <summary>
        /// The page's own object. The overview's layers are parented to it.
        /// </summary>
        internal GameObject Root;
        internal bool Built;

        internal abstract string Title { get; }

        // Called once, when built, with the area the page fills.
        internal abstract void Build(Transform parent);

        // Called each time it's shown: refresh what's on it.
        internal abstract void Show();

        // Called while the page is up, for what changes on its own.
        internal virtual void Frame() { }
    }
}
