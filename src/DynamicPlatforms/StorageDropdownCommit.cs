using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicPlatforms
{
    /// <summary>
    /// Commits a dropdown change after its native popup closes. Indexing UI.Dropdown.value directly while its popup
    /// exists can rebuild the list under drag/click handlers. One frame lets that pointer action unwind first.
    /// </summary>
    internal sealed class StorageDropdownCommit : MonoBehaviour
    {
        private Dropdown dropdown;
        private UnityEngine.Events.UnityAction<int> changed;
        private int pending;
        private bool queued;

        internal void Initialize(Dropdown value, UnityEngine.Events.UnityAction<int> callback)
        {
            dropdown = value;
            changed = callback;
        }

        /// <summary>
        /// Repeated changes in the same frame keep only the latest value and start one coroutine.
        /// </summary>
        internal void Queue(int value)
        {
            pending = value;
            if (queued) return;
            queued = true;
            StartCoroutine(Commit());
        }

        // Deactivating the object stops the coroutine before it clears queued, and its value is
        // dropped anyway; clearing queued here lets later changes start a new one.
        private void OnDisable()
        {
            queued = false;
        }

        private IEnumerator Commit()
        {
            // Wait one frame so the pointer event that changed the value finishes first.
            yield return null;
            queued = false;
            // The value is dropped if the dropdown is gone, disabled, hidden, or the index no
            // longer matches its current options.
            if (!dropdown || !dropdown.interactable || !gameObject.activeInHierarchy || pending < 0 || pending >= dropdown.options.Count)
                yield break;
            // Hide comes before the callback so the popup list is gone before the change is
            // applied.
            dropdown.Hide();
            changed?.Invoke(pending);
        }
    }
}
