/*
 * Shows a list of labelled items as pages of eight buttons on a BoneMenu page, and rebuilds the
 * whole page on every Refresh. Items is called again each time, so the list can change between
 * refreshes. Clicking an item calls OnPick with its label and id. The Prev and Next buttons move
 * the page index and refresh.
 */
using System.Linq;

namespace JaldeMex
{
    // Paged single-select editor for the spawn menus (spawnables / NPCs).
    public class Picker
    {
        private const int PerPage = 8;
        public BoneLib.BoneMenu.Page Page;
        public System.Func<System.Collections.Generic.List<(string label, string id)>> Items;
        public System.Action<string, string> OnPick;
        private int _idx;

        public void Refresh()
        {
            Page.RemoveAll();
            var all = Items();
            // Rounds up and keeps at least one page: 17 items give (17+7)/8 = 3 pages, and 0 items
            // give 1, so the clamp range below stays valid.
            int pages = System.Math.Max(1, (all.Count + PerPage - 1) / PerPage);
            // Pulls the index back into range if the list has shrunk since the last refresh.
            _idx = UnityEngine.Mathf.Clamp(_idx, 0, pages - 1);
            foreach (var it in all.Skip(_idx * PerPage).Take(PerPage))
            {
                var (label, id) = it;
                Page.CreateFunction(label, UnityEngine.Color.white, () => OnPick?.Invoke(label, id));
            }
            if (_idx > 0) Page.CreateFunction("< Prev", UnityEngine.Color.yellow, () => { _idx--; Refresh(); });
            if (_idx < pages - 1) Page.CreateFunction("Next >", UnityEngine.Color.yellow, () => { _idx++; Refresh(); });
            Page.CreateFunction($"Page {_idx + 1}/{pages}", UnityEngine.Color.gray, () => { });
        }
    }
}
