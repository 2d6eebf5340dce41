using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimNavigator
{
    // Shows a note while the pointer is over the control it's on, and hides it again when the
    // pointer leaves or the control goes away. The note is only shown when When allows it.
    internal sealed class HoverNote : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal GameObject Note;
        internal Func<bool> When;               // null unless the note depends on something else

        public void OnPointerEnter(PointerEventData eventData)
        {
            // When is asked again on each enter, so the note follows the current state.
            if (Note != null && (When == null || When()))
            {
                Note.SetActive(true);
                // Moved to the end among its siblings so it draws over them.
                Note.transform.SetAsLastSibling();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (Note != null) Note.SetActive(false);
        }

        private void OnDisable()
        {
            if (Note != null) Note.SetActive(false);   // so the panel leaving takes one shown behind it
        }
    }
}
