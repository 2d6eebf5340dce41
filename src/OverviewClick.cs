/*
 * Passes pointer clicks on this UI object to the Clicked callback, if one is set.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValheimNavigator {
internal sealed class OverviewClick : MonoBehaviour, IPointerClickHandler {
    internal Action<PointerEventData> Clicked;
    public void OnPointerClick(PointerEventData eventData) {
        if (Clicked != null) Clicked(eventData);
    }
}
}
